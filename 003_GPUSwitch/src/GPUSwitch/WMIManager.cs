/*
 * Reads device facts through WMI: the video controller's DAC type for a PnP ID, vendor and model
 * strings from the Thunderbolt Device class, the bus linked to a PnP device, a PnP entity's error
 * code and the OS version. It can also start a watcher for Thunderbolt topology changes. Each
 * query method builds a WQL string, walks every returned instance and usually keeps the value from
 * the last instance that has one. It falls back to a default when nothing matches or a
 * ManagementException is caught, logging through LogManager. The GPU enumeration in
 * DeviceManager.cs uses QueryGPULocation and QueryTB3Vendor to tag GPUs, and only ListenTB3Event
 * touches the shared watcher field.
 */
using Mellaza.Managers;
using System;
using System.Collections.Generic;
using System.Management;

namespace GPUSwitch
{
		/// <summary>
		/// All members are static, so callers use the class directly and never create an instance.
		/// </summary>
		public class WMIManager
		{
				/// <summary>
				/// Holds the watcher from the most recent ListenTB3Event call; each call replaces
				/// it, and a failed call sets it to null.
				/// </summary>
				private static ManagementEventWatcher watcher = null;

				/* Query graphics device for device PNP ID
				 */
				public static string QueryGPULocation(string pnpDeviceID)
				{
						// Every branch of the mapping at the end assigns gpuLocation, so this
						// initial value is never returned.
						string gpuLocation = "UNKNOWN";
						string adapterDACType = string.Empty;
						System.Text.StringBuilder sb = new System.Text.StringBuilder();

						try
						{
								// Backslashes are doubled and single quotes escaped so the ID fits
								// inside a quoted WQL literal; for example PCI\X'Y becomes
								// PCI\\X\'Y. A null ID throws NullReferenceException here, and
								// that exception type is not caught.
								ManagementObjectSearcher searcher =
										new ManagementObjectSearcher("root\\CIMV2",
										    "SELECT * FROM Win32_VideoController WHERE PNPDeviceID='" + pnpDeviceID.Replace("\\", "\\\\").Replace("'", "\\'") + "'");
								// If several controllers match, the last one with a non-null
								// AdapterDACType decides the result.
								foreach (ManagementObject queryObj in searcher.Get())
								{
										sb.AppendLine("-----------------------------------");
										sb.AppendLine("Win32_VideoController instance");
										sb.AppendLine("-----------------------------------");
										sb.AppendLine(string.Format("AdapterDACType: {0}", queryObj["AdapterDACType"]));
										// The builder is never cleared, so each log entry repeats
										// the text of all earlier instances as well.
										LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());

										if (queryObj["AdapterDACType"] != null)
										{
												adapterDACType = queryObj["AdapterDACType"].ToString();
										}
								}
						}
						catch (ManagementException e)
						{
								// Logs whatever instances were read before the failure;
								// adapterDACType keeps the last value it was given.
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while querying for WMI data: " + e.Message);
						}

						// Only the exact strings Internal and Integrated RAMDAC count as internal.
						// Any other value maps to EXTERNAL, including the empty string left when
						// nothing matched or the query failed. EnumDevices_Old compares this
						// result against INTERNAL and EXTERNAL.
						if (adapterDACType == "Internal")
						{
								gpuLocation = "INTERNAL";
						}
						else if (adapterDACType == "Integrated RAMDAC")
						{
								gpuLocation = "INTERNAL";
						}
						else
						{
								gpuLocation = "EXTERNAL";
						}

						return gpuLocation;
				}


				/* Query for Thunderbolt device vendor string
				 */
				public static List<string> QueryTB3Vendor()
				{
						// Gets one upper-cased entry per instance that has a Vendor value, in WMI
						// enumeration order with duplicates kept. The list is empty when no device
						// is returned or the query fails.
						List<string> vendors = new List<string>();
						System.Text.StringBuilder sb = new System.Text.StringBuilder();

						try
						{
								ManagementObjectSearcher searcher =
										new ManagementObjectSearcher("root\\Intel\\Thunderbolt", "SELECT * FROM Device");

								foreach (ManagementObject queryObj in searcher.Get())
								{
										sb.AppendLine("-----------------------------------");
										sb.AppendLine("Device instance                       ");
										sb.AppendLine("-----------------------------------");
										sb.AppendLine(string.Format("ComputerName: {0}", queryObj["ComputerName"]));
										sb.AppendLine(string.Format("ControllerId: {0}", queryObj["ControllerId"]));
										sb.AppendLine(string.Format("DevicePower: {0}", queryObj["DevicePower"]));
										sb.AppendLine(string.Format("DeviceState: {0}", queryObj["DeviceState"]));
										sb.AppendLine(string.Format("DeviceType: {0}", queryObj["DeviceType"]));
										sb.AppendLine(string.Format("Errors: {0}", queryObj["Errors"]));
										sb.AppendLine(string.Format("IsExternalGpu: {0}", queryObj["IsExternalGpu"]));
										sb.AppendLine(string.Format("IsTunneled: {0}", queryObj["IsTunneled"]));
										sb.AppendLine(string.Format("Model: {0}", queryObj["Model"]));
										sb.AppendLine(string.Format("PortNum: {0}", queryObj["PortNum"]));
										sb.AppendLine(string.Format("PositionInChain: {0}", queryObj["PositionInChain"]));
										sb.AppendLine(string.Format("UserNotified: {0}", queryObj["UserNotified"]));
										sb.AppendLine(string.Format("UUID: {0}", queryObj["UUID"]));
										sb.AppendLine(string.Format("Vendor: {0}", queryObj["Vendor"]));
										sb.AppendLine(string.Format("Warnings: {0}", queryObj["Warnings"]));

										if (queryObj["Vendor"] != null)
										{
												// Upper-casing lets EnumDevicesByMatching compare
												// entries with the upper-case SUPPORTED_TB3_VENDOR.
												// Each matching entry marks one more GPU as eGPU,
												// starting from the highest bus number and moving
												// down.
												vendors.Add(queryObj["Vendor"].ToString().ToUpper());
										}
								}
						}
						catch (ManagementException e)
						{
								// The property dump is logged only on failure, so a successful
								// query writes nothing to the log.
								sb.AppendLine(string.Format("An error occurred while querying for WMI data: " + e.Message));
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
						}

						return vendors;
				}


				/* Query for Thunderbolt device model string
				 */
				public static List<string> QueryTB3Model()
				{
						// Collects upper-cased Model values, one per instance that has one, with
						// duplicates kept. The list is empty when nothing is returned or the query
						// fails.
						List<string> vendors = new List<string>();
						System.Text.StringBuilder sb = new System.Text.StringBuilder();

						try
						{
								ManagementObjectSearcher searcher =
										new ManagementObjectSearcher("root\\Intel\\Thunderbolt", "SELECT * FROM Device");

								foreach (ManagementObject queryObj in searcher.Get())
								{
										sb.AppendLine("-----------------------------------");
										sb.AppendLine("Device instance                       ");
										sb.AppendLine("-----------------------------------");
										sb.AppendLine(string.Format("ComputerName: {0}", queryObj["ComputerName"]));
										sb.AppendLine(string.Format("ControllerId: {0}", queryObj["ControllerId"]));
										sb.AppendLine(string.Format("DevicePower: {0}", queryObj["DevicePower"]));
										sb.AppendLine(string.Format("DeviceState: {0}", queryObj["DeviceState"]));
										sb.AppendLine(string.Format("DeviceType: {0}", queryObj["DeviceType"]));
										sb.AppendLine(string.Format("Errors: {0}", queryObj["Errors"]));
										sb.AppendLine(string.Format("IsExternalGpu: {0}", queryObj["IsExternalGpu"]));
										sb.AppendLine(string.Format("IsTunneled: {0}", queryObj["IsTunneled"]));
										sb.AppendLine(string.Format("Model: {0}", queryObj["Model"]));
										sb.AppendLine(string.Format("PortNum: {0}", queryObj["PortNum"]));
										sb.AppendLine(string.Format("PositionInChain: {0}", queryObj["PositionInChain"]));
										sb.AppendLine(string.Format("UserNotified: {0}", queryObj["UserNotified"]));
										sb.AppendLine(string.Format("UUID: {0}", queryObj["UUID"]));
										sb.AppendLine(string.Format("Vendor: {0}", queryObj["Vendor"]));
										sb.AppendLine(string.Format("Warnings: {0}", queryObj["Warnings"]));

										if (queryObj["Model"] != null)
										{
												vendors.Add(queryObj["Model"].ToString().ToUpper());
										}
								}
						}
						catch (ManagementException e)
						{
								sb.AppendLine(string.Format("An error occurred while querying for WMI data: " + e.Message));
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
						}

						return vendors;
				}


				/* Query for Thunderbolt device vendor string
				 */
				public static string QueryThunderBoltDeviceVendorString()
				{
						// Unlike QueryTB3Vendor, only one vendor is returned: the last non-null
						// one, in its original case, or empty when none is found.
						string vendor = string.Empty;
						System.Text.StringBuilder sb = new System.Text.StringBuilder();

						try
						{
								ManagementObjectSearcher searcher =
										new ManagementObjectSearcher("root\\Intel\\Thunderbolt", "SELECT * FROM Device");

								foreach (ManagementObject queryObj in searcher.Get())
								{
										sb.AppendLine("-----------------------------------");
										sb.AppendLine("Device instance                       ");
										sb.AppendLine("-----------------------------------");
										sb.AppendLine(string.Format("ComputerName: {0}", queryObj["ComputerName"]));
										sb.AppendLine(string.Format("ControllerId: {0}", queryObj["ControllerId"]));
										sb.AppendLine(string.Format("DevicePower: {0}", queryObj["DevicePower"]));
										sb.AppendLine(string.Format("DeviceState: {0}", queryObj["DeviceState"]));
										sb.AppendLine(string.Format("DeviceType: {0}", queryObj["DeviceType"]));
										sb.AppendLine(string.Format("Errors: {0}", queryObj["Errors"]));
										sb.AppendLine(string.Format("IsExternalGpu: {0}", queryObj["IsExternalGpu"]));
										sb.AppendLine(string.Format("IsTunneled: {0}", queryObj["IsTunneled"]));
										sb.AppendLine(string.Format("Model: {0}", queryObj["Model"]));
										sb.AppendLine(string.Format("PortNum: {0}", queryObj["PortNum"]));
										sb.AppendLine(string.Format("PositionInChain: {0}", queryObj["PositionInChain"]));
										sb.AppendLine(string.Format("UserNotified: {0}", queryObj["UserNotified"]));
										sb.AppendLine(string.Format("UUID: {0}", queryObj["UUID"]));
										sb.AppendLine(string.Format("Vendor: {0}", queryObj["Vendor"]));
										sb.AppendLine(string.Format("Warnings: {0}", queryObj["Warnings"]));

										if (queryObj["Vendor"] != null)
										{
												vendor = queryObj["Vendor"].ToString();
										}
								}
						}
						catch (ManagementException e)
						{
								sb.AppendLine(string.Format("An error occurred while querying for WMI data: " + e.Message));
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
						}

						return vendor;
				}


				/* Query for GPU host Bus number related to Thunderbolt devices */
				public static string QueryBusNumber(string pnpDeviceID)
				{
						// Stays empty when no Win32_DeviceBus instance links to the device or the
						// query fails.
						string antecedent = string.Empty;

						try
						{
								ManagementObjectSearcher searcher;
								string BaseboardManufacturer = string.Empty;

								searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT Name FROM Win32_ComputerSystem");
								foreach (ManagementBaseObject queryObj in searcher.Get())
								{
										// The computer name becomes the host part of the
										// Win32_PnPEntity object path that Dependent must equal;
										// with several instances the last one wins.
										BaseboardManufacturer = ((ManagementObject)queryObj)["Name"].ToString();
								}

								// The device ID's backslashes are doubled for the object path.
								// Then every backslash in the whole query, path and ID included,
								// is doubled again for the WQL literal, so one backslash in the ID
								// ends up as four.
								string STRQUERY =
										@"SELECT * FROM Win32_DeviceBus WHERE Dependent=" +
										string.Format(@"'\\{0}\root\cimv2:Win32_PnPEntity.DeviceID=""{1}""'", BaseboardManufacturer, pnpDeviceID.Replace("\\", "\\\\"));
								STRQUERY = STRQUERY.Replace("\\", "\\\\");

								searcher =
										new ManagementObjectSearcher("root\\CIMV2",
												STRQUERY);

								foreach (ManagementObject queryObj in searcher.Get())
								{
										// This trace goes to the console, not to LogManager.
										Console.WriteLine("-----------------------------------");
										Console.WriteLine("Win32_DeviceBus instance           ");
										Console.WriteLine("-----------------------------------");
										Console.WriteLine("Antecedent: {0}", queryObj["Antecedent"]);
										Console.WriteLine("Dependent: {0}", queryObj["Dependent"]);
										string dependent = queryObj["Dependent"].ToString();
										string[] tokens = queryObj["Antecedent"].ToString().Split(new[] { '=' });
										// Antecedent is a reference ending in ="value"; splitting
										// on = and trimming quotes keeps only the value. For
										// example, a reference ending in Key="ABC" gives ABC. The
										// last instance's value is returned.
										antecedent = tokens[tokens.Length - 1].Trim(new[] { '"' });  // Bus Number
								}
						}
						catch (ManagementException e)
						{
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while querying for WMI data: " + e.Message);
						}

						return antecedent;
				}


				/* Query device status, Win32_PnPEntity.ConfigManagerErrorCode 
				 *	https://msdn.microsoft.com/en-us/library/windows/desktop/aa394353(v=vs.85).aspx
				 *  https://msdn.microsoft.com/en-us/library/ff549045(v=vs.85).aspx
				 */
				public static int QueryDeviceStatus(string pnpDeviceID)
				{
						// A result of -1 means no entity matched or the query failed. A null
						// ConfigManagerErrorCode gives 0 instead, because Convert.ToInt32 maps
						// null to 0.
						int deviceStatus = -1;

						try
						{
								ManagementObjectSearcher searcher =
										new ManagementObjectSearcher("root\\CIMV2",
												"SELECT * FROM Win32_PnPEntity Where DeviceID='" + pnpDeviceID.Replace("\\", "\\\\").Replace("'", "\\'") + "'");

								foreach (ManagementObject queryObj in searcher.Get())
								{
										deviceStatus = Convert.ToInt32(queryObj["ConfigManagerErrorCode"]);

										System.Text.StringBuilder sb = new System.Text.StringBuilder();
										sb.AppendLine("-----------------------------------");
										sb.AppendLine("Win32_PnPEntity instance        ");
										sb.AppendLine("-----------------------------------");
										sb.AppendLine(string.Format("Caption: {0}", queryObj["Caption"]));
										sb.AppendLine(string.Format("ClassGuid: {0}", queryObj["ClassGuid"]));
										sb.AppendLine(string.Format("ConfigManagerErrorCode: {0}", queryObj["ConfigManagerErrorCode"]));
										sb.AppendLine(string.Format("Description: {0}", queryObj["Description"]));
										sb.AppendLine(string.Format("DeviceID: {0}", queryObj["DeviceID"]));
										sb.AppendLine(string.Format("ErrorDescription: {0}", queryObj["ErrorDescription"]));
										if (queryObj["HardwareID"] != null)
										{
												// HardwareID is read as a string array, and each
												// element gets its own line.
												foreach (string arrProperty in (string[])queryObj["HardwareID"])
												{
														sb.AppendLine(string.Format("HardwareID: {0}", arrProperty));
												}
										}
										else
										{
												sb.AppendLine(string.Format("HardwareID: {0}", queryObj["HardwareID"]));
										}
										sb.AppendLine(string.Format("InstallDate: {0}", queryObj["InstallDate"]));
										sb.AppendLine(string.Format("LastErrorCode: {0}", queryObj["LastErrorCode"]));
										sb.AppendLine(string.Format("Manufacturer: {0}", queryObj["Manufacturer"]));
										sb.AppendLine(string.Format("Name: {0}", queryObj["Name"]));
										sb.AppendLine(string.Format("PNPDeviceID: {0}", queryObj["PNPDeviceID"]));
										sb.AppendLine(string.Format("Status: {0}", queryObj["Status"]));
										sb.AppendLine(string.Format("StatusInfo: {0}", queryObj["StatusInfo"]));
								}
						}
						catch (ManagementException e)
						{
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while querying for WMI data: " + e.Message);
						}

						return deviceStatus;
				}

				/* Query OS */
				public static string QueryOSVersion()
				{
						SelectQuery WQuery = new SelectQuery("Select * from Win32_OperatingSystem");
						System.Text.StringBuilder sb = new System.Text.StringBuilder();
						string OSVersion = string.Empty;

						try
						{
								// The using block disposes the searcher even when enumeration
								// throws.
								using (ManagementObjectSearcher WSearcher = new ManagementObjectSearcher(WQuery))
								{
										foreach (ManagementObject WManager in WSearcher.Get())
										{
												sb.AppendLine(string.Format("{0}{1}", "Caption:", WManager["Caption"]));
												sb.AppendLine(string.Format("{0}{1}", "ServicePackMajorVersion :", WManager["ServicePackMajorVersion"]));
												sb.AppendLine(string.Format("{0}{1}", "ServicePackMinorVersion:", WManager["ServicePackMinorVersion"]));
												sb.AppendLine(string.Format("{0}{1}", "InstallDate:", WManager["InstallDate"]));
												sb.AppendLine(string.Format("{0}{1}", "Version:", WManager["Version"]));
												sb.AppendLine(string.Format("{0}{1}", "FreePhysicalMemory:", WManager["FreePhysicalMemory"]));

												if (WManager["Version"] != null)
												{
														// With more than one instance, the last non-null
														// Version wins.
														OSVersion = WManager["Version"].ToString();
												}
										}
								}
						}
						catch (Exception e)
						{
								// Unlike the other queries, any exception type raised inside the
								// try block is caught here, which leaves OSVersion empty.
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while querying for WMI data: " + e.Message);
						}

						return OSVersion;
				}

				/* Register event watcher */
				public static ManagementEventWatcher ListenTB3Event(EventArrivedEventHandler e)
				{
						// Returns the started watcher, or null when connecting or starting raises
						// a ManagementException; other exception types propagate to the caller.
						try
						{
								// Create a managementscope object and connect to the desired namespace
								// CAUTION: You have to put this code in a try-catch block as it most
								// CAUTION: often raises exceptions!!!
								ManagementScope oMs = new ManagementScope(@"\\localhost\root\Intel\Thunderbolt");
								// A missing namespace makes Connect throw, which lands in the
								// catch below before any watcher is created.
								oMs.Connect();

								// Create an event query for Thunderbolt topology changes
								WqlEventQuery oQuery = new WqlEventQuery("SELECT * FROM TbtTopologyChange");

								// Initialize an event watcher and subscribe to events
								// that match this query
								watcher = new ManagementEventWatcher(oMs, oQuery);

								// Set up the delegate that will handle the change event
								watcher.EventArrived += e;

								// Start listening for events
								System.Console.WriteLine("Waiting for an event...");
								// Start begins delivering TbtTopologyChange events to the handler
								// attached above. Nothing in this class stops the watcher, so
								// stopping it is left to whoever holds the returned reference.
								watcher.Start();
						}
						catch (ManagementException i_ee)
						{
								// Clearing the field means a failed call also drops the reference
								// to any watcher kept from an earlier call.
								watcher = null;
								LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while trying to receive an event: " + i_ee.Message);
						}

						return watcher;
				}
		}
}
