/*
 * Reads one text setting from a fixed key under HKEY_CURRENT_USER in the registry, and logs the
 * value when one is found.
 */
using Microsoft.Win32;

using Mellaza.Managers;
using static Mellaza.Managers.LogManager;


namespace GpuSwitchBG
{
    class ConfigManager
    {
        static public string RegPath_Software
        {
            get { return @"SOFTWARE\IXVEVO\VALVARA Accelerator\GPU Switcher"; }
        }

        static public string LaunchWhenConnectedSetting
        {
            get
            {

                string ret = string.Empty;
                // A missing key or a missing value leaves the result empty. A value of any
                // registry type comes back as its ToString text, so a DWORD 1 is returned as "1".
                RegistryKey key = Registry.CurrentUser.OpenSubKey(ConfigManager.RegPath_Software, true);
                string keyName = "LaunchWhenConnectedSetting";

                if (key != null)
                {
                    object dat = key.GetValue(keyName);
                    if (dat != null)
                    {
                        LogMsg(E_LEVEL.NORMAL, string.Format("Read Key {0} = {1}", key.Name, dat));
                        ret = dat.ToString();
                    }
                }
                return ret;
            }
        }
    }
}
