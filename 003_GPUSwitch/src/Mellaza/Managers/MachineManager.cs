/*
 * Reads hardware and operating system facts for the rest of the program through WMI queries, the
 * registry and drive enumeration. Several values are fetched lazily: a property getter calls a
 * private Query method on first read and caches the result in a static field. The cache counts as
 * empty while it holds its initial value (empty string, zero or UNKNOWN), so a query that returns
 * that value runs again on every read. Nothing here locks, so concurrent first reads may each run
 * the query.
 */
using System;
using System.Collections.Generic;
using System.Management;
using System.IO;
using Microsoft.Win32;

namespace Mellaza.Managers
{
    public class MachineManager
    {
        public enum Manufacturers
        {
            HP,
            NONHP,
            UNKNOWN,			
        }
        public enum Brandings
        {
            HP       ,
			COMPAQ   ,
			VOODOO   ,
			TOUCH_SMART   ,
			ENVY,
			HDX,
			HP_G,
			UNKNOWN  ,
        }
        public enum RECOVERY_MEDIA_CREATION_STATUS
        {
            NONE      ,
			PARTIAL   ,
			COMPLETE  ,
			UNKNOWN	,
        }

		/// <summary>
		/// UNKNOWN here means not yet queried. QueryManufacturer and QueryBranding never return it,
		/// so each field is filled by one query.
		/// </summary>
		static private Manufacturers _Manufacturer = Manufacturers.UNKNOWN;
		static private Brandings _Branding = Brandings.UNKNOWN;

        private static Brandings QueryBranding()
        {
            string Model = "";
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
            ManagementObjectSearcher oMOS = new ManagementObjectSearcher(oQuery);

            // When WMI returns several rows, the last row's Model wins. With no rows, Model stays
            // empty, matches no keyword and falls through to the default branding.
            foreach (ManagementObject oMObj in oMOS.Get())
            {
                Model = oMObj["Model"].ToString();
            }
            Model = Model.Trim();
            Model = Model.ToUpper();
            // The tests run in this order and the first substring match decides. A model
            // containing keywords from two branches gets the earlier branch's branding.
            if (Model.IndexOf("COMPAQ", StringComparison.OrdinalIgnoreCase) >= 0 ||
                Model.IndexOf("PRESARIO", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.COMPAQ;
            }
            else if (Model.IndexOf("VOODOO", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.VOODOO;
            }
            else if (Model.IndexOf("TOUCHSMART", StringComparison.OrdinalIgnoreCase) >= 0 ||
                     Model.IndexOf("TOUCH SMART", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.TOUCH_SMART;
            }
            else if (Model.IndexOf("ENVY", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.ENVY;
            }
            else if (Model.IndexOf("HDX", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.HDX;
            }
            else if (Model.IndexOf("HP G", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Brandings.HP_G;
            }
            else
            {
                return Brandings.HP;
            }            
        }
        private static Manufacturers QueryManufacturer()
        {
            string Manufacturer = "";
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_ComputerSystem");
            ManagementObjectSearcher oMOS = new ManagementObjectSearcher(oQuery);

            foreach (ManagementObject oMObj in oMOS.Get())
            {
                Manufacturer = oMObj["Manufacturer"].ToString();
            }
            // The comparison is exact and case-sensitive after trimming. Any other text, or no row
            // at all, gives NONHP.
            if (Manufacturer.Trim().Equals("Hewlett-Packard") ||
                Manufacturer.Trim().Equals("HP"))
            {
                return Manufacturers.HP;
            }
            return Manufacturers.NONHP;
        }

		public static string SystemID
		{
			get
			{
                // An empty result from QuerySystemID is stored as is, so a machine with no
                // readable board product is queried again on every read.
                if (_SystemID.Equals(""))
				{
					_SystemID = QuerySystemID();
				}
				return _SystemID;
			}
		}
		private static string _SystemID = "";
        private static string QuerySystemID()
        {
            try
            {
                string SystemID = "";
                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_BaseBoard");
                if (oQuery != null)
                {
                    ManagementObjectSearcher oMOS = new ManagementObjectSearcher(oQuery);

                    if (oMOS != null)
                    {
                        // Returns the product of the first board row and ignores any later rows.
                        foreach (ManagementObject oMObj in oMOS.Get())
                        {
                            //Get computer systemID
                            SystemID = oMObj["product"].ToString();
                            return SystemID;
                        }
                    }
                }
                return "";
            }
            catch (Exception Ex)
            {
                LogManager.LogException("MachineManager.QuerySystemID", Ex);
                return "";
            }
        }
		
		public static Manufacturers Manufacture
		{
			get
			{
                if (_Manufacturer == Manufacturers.UNKNOWN)
				{
                    _Manufacturer = QueryManufacturer();
				}
				return _Manufacturer;
			}
			// Lets callers override the detected value. Assigning UNKNOWN makes the next read
			// query WMI again.
			set { _Manufacturer = value; }
		}

		public static Brandings Branding
		{
			get
			{
				if (_Branding == Brandings.UNKNOWN)
				{
                    _Branding = QueryBranding();
				}
				return _Branding;
			}
		}
		
		static private UInt64 _MemorySize = 0;
        public static UInt64 MemorySize
		{
			get
			{
                if (_MemorySize == 0)
				{
					_MemorySize = QueryMemorySize();
				}
				return _MemorySize;
			}
		}
        private static UInt64 QueryMemorySize()
        {
            ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_PhysicalMemory");
            ManagementObjectSearcher oMOS = new ManagementObjectSearcher(oQuery);

            UInt64 MemorySize = 0;
            foreach (ManagementObject oMObj in oMOS.Get())
            {
                // Capacity is in bytes, and each module is cut to whole mebibytes before summing.
                // For example, two modules of 4294967296 bytes give 4096 + 4096 = 8192.
                UInt64 capacity = Convert.ToUInt64( oMObj["capacity"].ToString() );
                capacity = capacity / 1024 / 1024;
                MemorySize += capacity;
            }
            return MemorySize;
        }


        private static List<string> RecorderDriveLetterList
        {
            get { return new List<string>(); }
        }
        static private List<string> QueryOddDrive()
        {
            try
            {
                List<string> list = new List<string>();

                foreach (DriveInfo d in DriveInfo.GetDrives())
                {
                    if (d.DriveType == DriveType.CDRom)
                    {
                        // Keeps the drive letter and colon, so a root of E:\ becomes E:.
                        string s = d.Name.Substring(0, 2);
                        list.Add(s);
                    }
                }
                return list;
            }
            catch (Exception Ex)
            {
                LogManager.LogException("MachineManager.QueryOddDrive", Ex);
                // Callers get null on failure, but an empty list when no optical drive exists.
                return null;
            }
        }

        static public DriveType StartUpDriveType
        {
            get
            {
                string BaseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                // Takes only the first character of the base directory, its drive letter; for
                // example C:\App\ gives C. DriveInfo accepts a bare letter and reports that
                // drive's type.
                string sDrv = BaseDirectory.Substring(0, 01);
                if (sDrv.Length == 0) return DriveType.Unknown;
                DriveInfo Drv = new DriveInfo(sDrv);
                return Drv.DriveType;
            }
        } 

        public enum OSBits
        {
            x86,
            x64,
            UNKNOWN,
        }
        static public OSBits OSBit
        {
            get
            {
                // Reflects the pointer size of the running process, so a 32-bit process reports
                // x86 even on a 64-bit system.
                switch (System.IntPtr.Size)
                {
                    case 4: return OSBits.x86;
                    case 8: return OSBits.x64;
                    default: return  OSBits.UNKNOWN;
                }
            }
        }

        static public string OSEdition
        {
            get
            {
                string edition = "";
                String keyPath = @"SOFTWARE\Microsoft\Windows NT\CurrentVersion";
                // The key is opened read-only. A missing key or a missing EditionID value leaves
                // the result empty.
                RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, false);
                if (key != null)
                {
                    object value = null;
                    value = key.GetValue("EditionID");
                    if (value != null)
                    {
						edition = value.ToString();
                    }
                }
                return edition;
            }
        }

        static private string _BiosVer = "";
        static public string BiosVer
        {
            get
            {
                // Empty means not yet read. An empty or all-whitespace version from WMI keeps it
                // empty, so it is fetched again on the next read.
                if (_BiosVer == "")
                {
                    ManagementClass mc = new ManagementClass("Win32_BIOS");
                    ManagementObjectCollection moc = mc.GetInstances();

                    string smbiosVersion = "";
                    // With several BIOS instances, the last one's version is kept.
                    foreach (ManagementObject mo in moc)
                    {
                        smbiosVersion = mo.Properties["SMBIOSBIOSVersion"].Value.ToString();
                    }
					smbiosVersion = smbiosVersion.Trim();
                    _BiosVer = smbiosVersion;
                }
                return _BiosVer;
            }
        }

        static public bool IscDTPlatforms
        {
            get
            {
				// The result depends only on whether this flag file exists; its contents are not
				// read.
				String crmFlagPath = @"c:\system.sav\Flags\cDT_TDCRM.flg";
				if (File.Exists( crmFlagPath )) return true;
                return false;
            }
        }

        static public bool NextBootFromRP = false;
    }
}
