using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace GPUSwitch
{
		#region Device object data structure 

		/// <summary>
		/// Fields parsed from one '|'-separated record returned by the native EnumDevice call; see
		/// ParseDeviceData.
		/// </summary>
		public class DeviceObject
		{
				public string ID { get; set; }
				public string Desc { get; set; }
				public string State { get; set; }
				public string BusType { get; set; }
				public uint BusNumber { get; set; }
				/// <summary>
				/// Holds a boxed int: -1 when the status field had no '@' part, otherwise the
				/// parsed problem code.
				/// </summary>
				public object ProblemCode { get; internal set; }
				public string Parent { get; set; }
		}

		#endregion

		#region GPU object data structure 

		/// <summary>
		/// A display device tagged as UMA, dGPU or eGPU. Each EnumDevices* variant applies its own
		/// rule for that tag.
		/// </summary>
		public class GPU : DeviceObject
		{
				public string Type { get; set; }
				public List<string> SUPPORTED_TB3_MODEL = new List<string> { "GA1-10-ACCELERATOR" };
				public const string UMA = "UMA";
				public const string dGPU = "DGPU";
				public const string eGPU = "EGPU";
				public const string Unknown = "UNKNOWN";
				public const string SUPPORTED_TB3_VENDOR = "IXVEVO";

				/// <summary>
				/// Copies every DeviceObject field and starts as Unknown until an enumeration rule
				/// sets the type.
				/// </summary>
				public GPU(DeviceObject obj)
				{
						this.ID = obj.ID;
						this.Desc = obj.Desc;
						this.State = obj.State;
						this.BusType = obj.BusType;
						this.BusNumber = obj.BusNumber;
						this.Type = Unknown;
						this.ProblemCode = obj.ProblemCode;
						this.Parent = obj.Parent;
				}

				/// <summary>
				/// Bus 0 is taken as integrated (UMA). Otherwise a parent ID containing "_0A66"
				/// marks an eGPU, and everything else is dGPU.
				/// </summary>
				public static List<GPU> EnumDevices()
				{
						List<GPU> GPUDevices = new List<GPU>();
						IntPtr dataPtr = DeviceMgr.EnumDevice("Display");
						string display_data = Marshal.PtrToStringUni(dataPtr);
						// An empty record from the helper reaches ParseDeviceData and throws on
						// the info[2] index, so the helper must return only well-formed records.
						string[] devices = display_data.Split(new char[] { '|' });
						foreach (string d in devices)
						{
								Mellaza.Managers.LogManager.LogMsg(Mellaza.Managers.LogManager.E_LEVEL.NORMAL, "Device=" + d);
						}

						Mellaza.Managers.LogManager.LogMsg(Mellaza.Managers.LogManager.E_LEVEL.NORMAL, ""); 

						foreach (string host in devices)
						{
								DeviceObject deviceObject = DeviceMgr.ParseDeviceData(host);
								GPU device = new GPU(deviceObject);

								GPUDevices.Add(device);
								if (device.BusNumber == 0)
								{
										// UMA
										device.Type = UMA;
								}
								else if (device.Parent.Contains("_0A66"))
								{
										// eGPU
										// IXVEVO's eGPU Venice
										device.Type = eGPU;
								}
								else
								{
										// dGPU
										device.Type = dGPU;
								}
						}

						return GPUDevices;
				}


				/// <summary>
				/// Same as EnumDevices, but any bus number above 4 counts as eGPU. For example,
				/// buses 0, 1 and 6 give UMA, dGPU and eGPU.
				/// </summary>
				public static List<GPU> EnumDevicesByBusNumber()
				{
						List<GPU> GPUDevices = new List<GPU>();
						IntPtr dataPtr = DeviceMgr.EnumDevice("Display");
						string display_data = Marshal.PtrToStringUni(dataPtr);
						string[] devices = display_data.Split(new char[] { '|' });
						foreach (string d in devices)
						{
								Mellaza.Managers.LogManager.LogMsg(Mellaza.Managers.LogManager.E_LEVEL.NORMAL, "Device=" + d);
						}

						foreach (string host in devices)
						{
								DeviceObject deviceObject = DeviceMgr.ParseDeviceData(host);
								GPU device = new GPU(deviceObject);

								GPUDevices.Add(device);
								if (device.BusNumber == 0)
								{
										// UMA
										device.Type = UMA;
								}
								else if (device.BusNumber > 4)
								{
										// this is the default state of IXVEVO eGPU solution if they are co-wired
										// eGPU
										// IXVEVO's eGPU Venice
										device.Type = eGPU;
								}
								else
								{
										// dGPU
										device.Type = dGPU;
								}
						}

						return GPUDevices;
				}

				/* Satisfy VALVARA laptop with eGPU feature and non-VALVARA laptop with eGPU as well */
				public static List<GPU> EnumDevicesByMatching()
				{
						List<GPU> GPUDevices = new List<GPU>();
						IntPtr dataPtr = DeviceMgr.EnumDevice("Display");
						string display_data = Marshal.PtrToStringUni(dataPtr);
						string[] devices = display_data.Split(new char[] { '|' });

						foreach (string host in devices)
						{
								DeviceObject deviceObject = DeviceMgr.ParseDeviceData(host);
								GPU device = new GPU(deviceObject);

								GPUDevices.Add(device);
								if (device.BusNumber == 0)
								{
										device.Type = UMA;
								}
								else
								{
										// This use case is for VALVARA laptop.
										// VALVARA laptop and eGPU Venice dock matching, sorting by Bus number. The guess is that the eGPU will have higher Bus number
										device.Type = dGPU;
								}
						}

						// sorting by Bus number, the larger the Bus value the eGPU
						List<GPU> sortedGPUDevices = GPUDevices.OrderByDescending(x => x.BusNumber).ToList<GPU>();

						// query Thunderbolt device from WMI
						List<string> vendors = WMIManager.QueryTB3Vendor();

						int index = 0;

						// use case for VALVARA laptop and eGPU Venice dock
						foreach (string vendor in vendors)
						{
								if (vendor == SUPPORTED_TB3_VENDOR)
								{
										// If more vendors match than there are GPUs, index runs
										// past the list and throws ArgumentOutOfRangeException. If
										// matches outnumber non-UMA GPUs, a UMA device is retagged
										// as eGPU.
										sortedGPUDevices[index++].Type = eGPU;
								}
						}

						return sortedGPUDevices;
				}


				/* This is the old logic which query WMI */
				public static List<GPU> EnumDevices_Old()
				{
						List<GPU> GPUDevices = new List<GPU>();
						IntPtr dataPtr = DeviceMgr.EnumDevice("Display");
						string display_data = Marshal.PtrToStringUni(dataPtr);
						string[] devices = display_data.Split(new char[] { '|' });
						foreach (string host in devices)
						{
								Mellaza.Managers.LogManager.LogMsg(Mellaza.Managers.LogManager.E_LEVEL.NORMAL, host);
								DeviceObject deviceObject = DeviceMgr.ParseDeviceData(host);
								GPU device = new GPU(deviceObject);
								if (device.BusNumber == 0)
								{
										// UMA
										device.Type = UMA;
								}
								else if (WMIManager.QueryGPULocation(device.ID) == "INTERNAL")
								{
										// dGPU
										device.Type = dGPU;
								}
								else if (WMIManager.QueryGPULocation(device.ID) == "EXTERNAL")
								{
										// eGPU
										device.Type = eGPU;
								}

								GPUDevices.Add(device);
						}

						Mellaza.Managers.LogManager.LogMsg(Mellaza.Managers.LogManager.E_LEVEL.NORMAL, "---------------------------");

						return GPUDevices;
				}
		}

		#endregion

		/* 
		 *	Win32 device manager
		 */
		public static class DeviceMgr
		{
				public const int WM_DEVICECHANGE = 0x0219;
				public const int DBT_DEVICEREMOVECOMPLETE = 0x8004;
				public const int DBT_DEVICEARRIVAL = 0x8000;
				public const int DBT_DEVTYP_DEVICEINTERFACE = 5;
				public const int DBT_DEVNODES_CHANGED = 0x0007;
				public const int DEVICE_NOTIFY_ALL_INTERFACE_CLASSES = 0x00000004;
				public const int DEVICE_ENABLE = 1;
				public const int DEVICE_DISABLE = 2;
				private static readonly Guid GUID_DEVINTERFACE_USB_DEVICE = new Guid("A5DCBF10-6530-11D2-901F-00C04FB951ED");
				private static readonly Guid GUID_DISPLAY_DEVICE_ARRIVAL = new Guid("1CA05180-A699-450A-9A0C-DE4FBE3DDD89");
				private static readonly Guid GUID_DEVINTERFACE_DISPLAY_ADAPTER = new Guid("5B45201D-F2F2-4F3B-85BB-30FF1F953599");

				[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
				public struct DEV_BROADCAST_DEVICEINTERFACE
				{
						public int dbcc_size;
						public int dbcc_devicetype;
						public int dbcc_reserved;
						public Guid dbcc_classguid;
						[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 255)]
						public string dbcc_name;
				}

				// Device problem code
				// DUMP_PHANTOM: GPU is present in ACPI/Device Manager but is virtual, this device does not exist in the user's system,
				//  it is generallyinformational in nature.
				// CM_PROB_DISABLED: GPU is present in ACPI/Device Manager and status is non-virtual but is marked as 'disable' by the system.
				//  this device might exist in the user's system but it has been disabled.
				// DN_HAS_PROBLEM: GPU is present in ACPI/Device Manager and status is non-virtual but device status is marked as 
				//  'device has problem'.  This device might exist in the user's system but it has an issue
				// DN_PRIVATE_PROBLEM: GPU is present in ACPI/Device Manager and status is non-virtual but this device is a 'private Windows 
				//  Implementation'.This device might exist in  the  user's  system  but  hidden  for  customer  use.
				// DN_STARTED: Device has a valid service loaded and can be used for Windows.
				// DN_NONSTARTED: Device has no service loaded so cannot be used for Windows. ACPI may return this status for Imux devices.
				public const string DUMP_PHANTOM = "DUMP_PHANTOM";
				public const string CM_PROB_DISABLED = "CM_PROB_DISABLED";
				public const string DN_HAS_PROBLEM = "DN_HAS_PROBLEM@";
				public const string DN_PRIVATE_PROBLEM = "DN_PRIVATE_PROBLEM";
				public const string DN_STARTED = "DN_STARTED";
				public const string DN_NONSTARTED = "DN_NONSTARTED";

				private static IntPtr notificationHandle;

				[DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
				public static extern IntPtr EnumClass();

				// Collect device object data, return a concatenated string with delimiter |, See device_data variable in IAClient.cpp
				[DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
				public static extern IntPtr EnumDevice(string ClassName);

				[DllImport("HPDevMan.dll", CharSet = CharSet.Unicode)]
				public static extern int TriggerDevice(string deviceID, int ctrlCode);

				// Callback to cpp dll
				[UnmanagedFunctionPointer(CallingConvention.StdCall)]
				public delegate void ProgressCallback(int value);


				// Register for the notification of USB device arrival and removal
				[DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Auto)]
				private static extern IntPtr RegisterDeviceNotification(IntPtr recipient, IntPtr notificationFilter, int flags);

				// Unregister USB device notification
				[DllImport("user32.dll")]
				private static extern bool UnregisterDeviceNotification(IntPtr handle);

				// Convert to human readable device ID which has mapping to registry entry
				public static string ConvertID(string dbcc_name)
				{
						// Turns an interface path such as \\?\PCI#VEN_X#INST#{guid} into
						// PCI\VEN_X\INST. Fewer than three '#' parts gives an empty string.
						string str = string.Empty;
						string[] args = dbcc_name.Split('#');
						if (args.Length >= 3)
						{
								// The type starts right after the "?\" marker. If the marker is
								// missing, IndexOf returns -1 and the substring starts at 1.
								string deviceType = args[0].Substring(args[0].IndexOf(@"?\") + 2);
								string deviceInstanceID = args[1];
								string deviceUniqueID = args[2];
								str = deviceType + "\\" + deviceInstanceID + "\\" + deviceUniqueID;
						}

						return str;
				}

				public static DeviceObject ParseDeviceData(string deviceData)
				{
						DeviceObject device = new DeviceObject();
						string[] info = deviceData.Split(new char[] { ':' });
						// Only the first run of digits in the bus field is kept, whatever text
						// surrounds it. With no digits, FirstOrDefault returns null, which Convert
						// turns into bus 0, the same as UMA.
						string[] deviceBusNumber = Regex.Split(info[2], @"\D+");  // random behavior. data changes every time between having nondigit or not
						IEnumerable<string> ints = deviceBusNumber.Where(x => x != string.Empty);
						string[] deviceStatus = info[3].Split(new char[] { '@' });
						string deviceID = info[0].ToUpper();
						string deviceDesc = info[1].Trim(new char[] { '\n' });
						uint busNumber = Convert.ToUInt32(ints.FirstOrDefault());
						string deviceState = deviceStatus[0];
						int problemCode = -1;
						if (deviceStatus.Length > 1)
						{
								// A non-numeric problem code after '@' throws FormatException.
								problemCode = Convert.ToInt32(deviceStatus[1]);
						}

						string parent = info[4];

						device.ID = deviceID;
						device.State = deviceState;
						device.Desc = deviceDesc;
						device.BusNumber = busNumber;
						device.BusType = "UNKNOWN";
						device.ProblemCode = problemCode;
						device.Parent = parent;

						return device;
				}

				/// <summary>
				/// The buffer is freed once registered. Only the last registration handle
				/// is kept, so calling this and RegisterDisplayAdapterNotification both overwrites
				/// the handle that unregister will release.
				/// </summary>
				public static void RegisterUsbDeviceNotification(IntPtr windowHandle)
				{
						DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
						devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
						devBroadcastDeviceInterface.dbcc_reserved = 0;
						devBroadcastDeviceInterface.dbcc_classguid = GUID_DEVINTERFACE_USB_DEVICE;
						devBroadcastDeviceInterface.dbcc_name = string.Empty;
						// Marshal.SizeOf has to be taken after the fields are set, because
						// dbcc_size must match the marshalled layout for
						// RegisterDeviceNotification.
						devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(devBroadcastDeviceInterface);

						IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
						Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

						// Flag 0 means windowHandle is a window handle, so notifications arrive as
						// WM_DEVICECHANGE messages.
						notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);
						Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
				}

				public static void RegisterDisplayAdapterNotification(IntPtr windowHandle)
				{
						DEV_BROADCAST_DEVICEINTERFACE devBroadcastDeviceInterface = new DEV_BROADCAST_DEVICEINTERFACE();
						devBroadcastDeviceInterface.dbcc_devicetype = DBT_DEVTYP_DEVICEINTERFACE;
						devBroadcastDeviceInterface.dbcc_reserved = 0;
						devBroadcastDeviceInterface.dbcc_classguid = GUID_DISPLAY_DEVICE_ARRIVAL;
						devBroadcastDeviceInterface.dbcc_name = string.Empty;
						devBroadcastDeviceInterface.dbcc_size = Marshal.SizeOf(devBroadcastDeviceInterface);

						IntPtr devBroadcastDeviceInterfaceBuffer = Marshal.AllocHGlobal(devBroadcastDeviceInterface.dbcc_size);
						Marshal.StructureToPtr(devBroadcastDeviceInterface, devBroadcastDeviceInterfaceBuffer, true);

						notificationHandle = RegisterDeviceNotification(windowHandle, devBroadcastDeviceInterfaceBuffer, 0);
						Marshal.FreeHGlobal(devBroadcastDeviceInterfaceBuffer);
				}

				/// <summary>
				/// Looks up the device under HKLM Enum, preferring FriendlyName and then
				/// DeviceDesc. Returns empty when the path is malformed or neither value exists.
				/// </summary>
				public static string GetDeviceName(DEV_BROADCAST_DEVICEINTERFACE dvi)
				{
						string[] args = dvi.dbcc_name.Split('#');
						if (args.Length >= 3)
						{
								string deviceType = args[0].Substring(args[0].IndexOf(@"?\") + 2);
								string deviceInstanceID = args[1];
								string deviceUniqueID = args[2];

								// Obtain name of Windows-installed device
								string regString = @"SYSTEM\CurrentControlSet\Enum\" + deviceType + "\\" + deviceInstanceID + "\\" + deviceUniqueID;

								// The opened key is never disposed.
								RegistryKey regKey = Registry.LocalMachine.OpenSubKey(regString);
								if (regKey != null)
								{
										object valueObj = regKey.GetValue("FriendlyName");
										if (valueObj != null)
										{
												return valueObj.ToString();
										}

										valueObj = regKey.GetValue("DeviceDesc");
										if (valueObj != null)
										{
												return valueObj.ToString();
										}
								}
						}

						return string.Empty;
				}

				public static void UnregisterUsbDeviceNotification()
				{
						UnregisterDeviceNotification(notificationHandle);
				}
		}
}
