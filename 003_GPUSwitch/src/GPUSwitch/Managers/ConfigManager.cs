/*
 * Keeps per-user settings as values under one HKEY_CURRENT_USER subkey chosen by OS bitness,
 * toggles a named startup task in Task Scheduler, and reads version strings and update lists from
 * XML files. The registry getters open the key and return a default (false or empty) when the key
 * or value is absent, and they have no exception handling. Every registry setter opens the key or
 * creates it, then writes or removes its value, logging and swallowing any exception. The XML
 * readers parse the text as a fragment, visit each SP element in document order and fall back to
 * an empty result on an exception.
 */
using Microsoft.Win32;
using Mellaza.Managers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Xml;
using TaskScheduler;
using static Mellaza.Managers.LogManager;

namespace GPUSwitch.Managers
{
    class ConfigManager
    {
        /// <summary>
        /// Name of the first-launch value; the getter tests only whether it exists, never what it
        /// holds.
        /// </summary>
        const string RegKey_FirstTimeLaunch = "FirstTimeLaunch";

        /// <summary>
        /// Shared subkey path for all four registry settings in this class, relative to
        /// HKEY_CURRENT_USER.
        /// </summary>
        public static string RegPath_Software
        {
            get
            {
                // The path is resolved once and cached; if the OS bitness is neither x86 nor x64
                // it stays empty and is re-checked on every access.
                if (_regSoftwarePath == string.Empty)
                {
                    if (MachineManager.OSBit == MachineManager.OSBits.x86)
                    {
                        _regSoftwarePath = @"SOFTWARE\IXVEVO\Shiva";
                    }
                    else if (MachineManager.OSBit == MachineManager.OSBits.x64)
                    {
                        _regSoftwarePath = @"SOFTWARE\IXVEVO\VALVARA Accelerator\GPU Switcher";
                    }
                }
                return _regSoftwarePath;
            }
        }

        /// <summary>
        /// Cache for RegPath_Software; an empty string marks it as not yet resolved.
        /// </summary>
        static string _regSoftwarePath = string.Empty;
        static string _regStartupPath = string.Empty;

        /// <summary>
        /// Presence-only flag: set true writes the string "True", set false deletes the value, and
        /// get returns true whenever any value by that name exists. For example, a value holding
        /// "False" written by other means would still read as true.
        /// </summary>
        public static bool FirstTimeLaunchSetting
        {
            get
            {
                bool bool_value = false;
                // OpenSubKey returns null for a missing key, so reading never creates it; it asks
                // for write access, and any exception this raises reaches the caller because the
                // getter has no try block.
                RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                if (root != null)
                {
                    object objRegKey = root.GetValue(RegKey_FirstTimeLaunch);
                    if (objRegKey != null)
                    {
                        LogMsg(E_LEVEL.NORMAL, String.Format("Read RegKey {0} = {1}", root.Name, objRegKey));
                        bool_value = true;
                    }
                }
                return bool_value;
            }
            set
            {
                try
                {
                    // The key is opened writable first and created only if missing, so an existing
                    // key and its other values are kept.
                    RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                    if (root == null)
                    {
                        // CreateSubKey also creates any missing parent keys along the path.
                        root = Registry.CurrentUser.CreateSubKey(RegPath_Software);
                    }
                    if (value == true)
                    {
                        // The bool is stored as its text form, so the stored value is "True".
                        root.SetValue(RegKey_FirstTimeLaunch, value.ToString());
                        LogMsg(E_LEVEL.NORMAL, String.Format("Set RegKey {0} = {1}", RegKey_FirstTimeLaunch, value));
                    }
                    else if (root.GetValue(RegKey_FirstTimeLaunch) != null)
                    {
                        // GetValue is checked first so the deletion is only logged when a value
                        // was there; the false argument keeps DeleteValue from throwing on a
                        // missing value anyway.
                        root.DeleteValue(RegKey_FirstTimeLaunch, false);
                        LogMsg(E_LEVEL.NORMAL, String.Format("Del RegKey {0}", RegKey_FirstTimeLaunch));
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the caller can't tell whether the
                    // write happened.
                    LogMsg(E_LEVEL.EXCEPTION, "Set value by registry fail: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// String setting where empty means unset: setting empty deletes the value and reading a
        /// missing value gives empty, so both sides agree. A null assignment passes the empty check
        /// and reaches SetValue, which throws on null; the handler below logs it.
        /// </summary>
        public static string AutoSwitchSetting
        {
            get
            {
                string str_value = string.Empty;
                RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                if (root != null)
                {
                    string keyname = "AutoSwitchSetting";
                    object objRegKey = root.GetValue(keyname);
                    if (objRegKey != null)
                    {
                        LogMsg(E_LEVEL.NORMAL, String.Format("Read Key {0} = {1}", root.Name, objRegKey));
                        // ToString returns a REG_SZ value as is; a value of another registry type
                        // comes back as its .NET text form, such as decimal digits for a DWORD.
                        str_value = objRegKey.ToString();
                    }
                }
                return str_value;
            }
            set
            {
                try
                {
                    RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                    if (root == null)
                    {
                        root = Registry.CurrentUser.CreateSubKey(RegPath_Software);
                    }
                    string keyname = "AutoSwitchSetting";
                    if (value != string.Empty)
                    {
                        root.SetValue(keyname, value);
                        LogMsg(E_LEVEL.NORMAL, String.Format("Set Key {0} = {1}", keyname, value));
                    }
                    else if (root.GetValue(keyname) != null)
                    {
                        root.DeleteValue(keyname, false);
                        LogMsg(E_LEVEL.NORMAL, String.Format("Detlete Key {0}", keyname));
                    }
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, "Set value by registry fail: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Same empty-means-unset rule and null handling as AutoSwitchSetting, under its own value
        /// name.
        /// </summary>
        public static string LaunchWhenConnectedSetting
        {
            get
            {
                string str_value = string.Empty;
                RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                string keyname = "LaunchWhenConnectedSetting";
                if (root != null)
                {
                    object objRegKey = root.GetValue(keyname);
                    if (objRegKey != null)
                    {
                        LogMsg(E_LEVEL.NORMAL, String.Format("Read Key {0} = {1}", root.Name, objRegKey));
                        str_value = objRegKey.ToString();
                    }
                }
                return str_value;
            }
            set
            {
                try
                {
                    RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                    if (root == null)
                    {
                        root = Registry.CurrentUser.CreateSubKey(RegPath_Software);
                    }
                    string keyname = "LaunchWhenConnectedSetting";
                    if (value != string.Empty)
                    {
                        root.SetValue(keyname, value);
                        LogMsg(E_LEVEL.NORMAL, String.Format("Set Key {0} = {1}", keyname, value));
                    }
                    else if (root.GetValue(keyname) != null)
                    {
                        root.DeleteValue(keyname, false);
                        LogMsg(E_LEVEL.NORMAL, String.Format("Detlete Key {0}", keyname));
                    }
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, "Set value by registry fail: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Unlike the other flags, false is written rather than deleted, so once set the value
        /// always exists. SetValue stores a bool as its text, "True" or "False", and the getter
        /// turns that back with Convert.ToBoolean.
        /// </summary>
        public static bool DontRemindSetting
        {
            get
            {
                bool bool_value = false;
                RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                string keyname = "DontRemindSetting";
                if (root != null)
                {
                    object objRegKey = root.GetValue(keyname);
                    if (objRegKey != null)
                    {
                        LogMsg(E_LEVEL.NORMAL, String.Format("Read Key {0} = {1}", root.Name, objRegKey));
                        // Convert.ToBoolean accepts "True" or "False" in any case, and a DWORD
                        // with 0 as false and nonzero as true; any other text throws
                        // FormatException, which escapes the getter.
                        bool_value = Convert.ToBoolean(objRegKey);
                    }
                }
                return bool_value;
            }
            set
            {
                try
                {
                    RegistryKey root = Registry.CurrentUser.OpenSubKey(RegPath_Software, true);
                    if (root == null)
                    {
                        root = Registry.CurrentUser.CreateSubKey(RegPath_Software);
                    }
                    string keyname = "DontRemindSetting";
                    // Written on every set, even when the stored value already matches.
                    root.SetValue(keyname, value);
                    LogMsg(E_LEVEL.NORMAL, String.Format("Set Key {0} = {1}", keyname, value));
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, "Set value by registry fail: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Exact task name searched for in the root scheduler folder by both StartupSetting
        /// accessors.
        /// </summary>
        const string SHIVATASKNAME = @"ValvaraAccelerator";
        /// <summary>
        /// Reflects and toggles a scheduled task instead of a registry value. Get returns true only
        /// when the task is found in the root folder and its state is not disabled, so a missing
        /// task, a disabled task and any COM failure all read as false. Set changes only an
        /// existing task and never creates one, so with no matching task the assignment does
        /// nothing.
        /// </summary>
        public static bool StartupSetting
        {
            get
            {
                try
                {
                    TaskSchedulerClass scheduler = new TaskSchedulerClass();
                    // Passing Type.Missing for server, user, domain and password connects to the
                    // local Task Scheduler as the current user.
                    scheduler.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    ITaskFolder rootFolder = scheduler.GetFolder(@"\");
                    // Flag 0 leaves out hidden tasks, so a hidden task with the searched name is
                    // not found.
                    IRegisteredTaskCollection collection = rootFolder.GetTasks(0);
                    foreach (IRegisteredTask task in collection)
                    {
                        // String == compares ordinally and case-sensitively, so a task whose name
                        // differs only in case doesn't match.
                        if (task.Name == ConfigManager.SHIVATASKNAME)
                        {
                            //task.State : Unknow = 0, Disabled = 1, Queued = 2, Ready = 3, Running = 4)
                            if (task.State == _TASK_STATE.TASK_STATE_DISABLED)
                            {
                                return false;
                            }
                            // Any state other than disabled, including unknown, queued, ready or
                            // running, counts as enabled.
                            return true;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, ex.ToString());
                }
                return false;
            }
            set
            {
                try
                {
                    TaskSchedulerClass scheduler = new TaskSchedulerClass();
                    scheduler.Connect(Type.Missing, Type.Missing, Type.Missing, Type.Missing);
                    ITaskFolder rootFolder = scheduler.GetFolder(@"\");
                    IRegisteredTaskCollection collection = rootFolder.GetTasks(0);
                    // Writes the task count to the console only; nothing else uses it.
                    System.Console.WriteLine(collection.Count);
                    foreach (IRegisteredTask task in collection)
                    {
                        if (task.Name == ConfigManager.SHIVATASKNAME)
                        {
                            task.Enabled = value;
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, "Set StartupSetting fail: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Fetches the published XML over FTP on every read, with no caching, so each access blocks
        /// until the download ends or fails; any failure yields an empty string.
        /// </summary>
        public static string SoftPaqLastVersion
        {
            get
            {
                using (WebClient wclient = new WebClient())
                {
                    string strVersion = string.Empty;
                    try
                    {
                        string url = "ftp://ftp.softpaq.example/pub/caps-softpaq/Valvara/ValvaraByHP.xml";
                        // DownloadData is synchronous and throws WebException on a network or FTP
                        // error, which the handler below turns into an empty result.
                        byte[] dataArray = wclient.DownloadData(url);
                        string strDataArray = System.Text.Encoding.UTF8.GetString(dataArray);
                        // Strip to referece only id attribute from xml doc.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        // Fragment conformance lets the reader accept text with several top-level
                        // elements or no single root, which a document-level reader would reject.
                        settings.ConformanceLevel = ConformanceLevel.Fragment;
                        using (XmlReader reader = XmlReader.Create(new StringReader(strDataArray), settings))
                        {
                            // ReadToFollowing moves forward in document order through nested
                            // elements as well, so every SP at any depth is visited and the last
                            // non-empty Id wins. For example, SP elements with Ids "a", "" and "c"
                            // give "c"; the result is the last one, not the highest.
                            while (reader.ReadToFollowing("SP"))
                            {
                                string tmpVer = reader.GetAttribute("Id");
                                // GetAttribute returns null for a missing Id, so an SP with no Id
                                // is skipped like one with an empty Id.
                                if (!string.IsNullOrEmpty(tmpVer))
                                {
                                    strVersion = tmpVer;
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        // Resets the result so an error raised after some SP was read doesn't
                        // return a partial value.
                        strVersion = string.Empty;
                        LogMsg(E_LEVEL.EXCEPTION, ex.ToString());
                    }
                    // Logged on both success and failure, so an empty value in the log marks a
                    // failed or empty lookup.
                    LogMsg(E_LEVEL.NORMAL, "Last Sofpaq Version =" + strVersion);
                    return strVersion;
                }
            }
        }
        /// <summary>
        /// Reads the local copy of the same XML from the Data folder beside the application, using
        /// the same last-non-empty-Id rule as SoftPaqLastVersion. A missing file returns empty
        /// without any exception being logged.
        /// </summary>
        public static string SoftPaqCurrentVersion
        {
            get
            {
                string strVersion = string.Empty;
                try
                {
                    // BaseDirectory normally ends with a directory separator, which is why the
                    // Data folder is appended without one.
                    string FilePath = string.Format(@"{0}Data\ValvaraByHP.xml", AppDomain.CurrentDomain.BaseDirectory);
                    if (File.Exists(FilePath))
                    {
                        byte[] dataArray = File.ReadAllBytes(FilePath);
                        string strDataArray = System.Text.Encoding.UTF8.GetString(dataArray);

                        // Strip to referece only id attribute from xml doc.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.ConformanceLevel = ConformanceLevel.Fragment;
                        using (XmlReader reader = XmlReader.Create(new StringReader(strDataArray), settings))
                        {
                            while (reader.ReadToFollowing("SP"))
                            {
                                string tmpVer = reader.GetAttribute("Id");
                                if (!string.IsNullOrEmpty(tmpVer))
                                {
                                    strVersion = tmpVer;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    strVersion = string.Empty;
                    LogMsg(E_LEVEL.EXCEPTION, ex.ToString());
                }
                LogMsg(E_LEVEL.NORMAL, "Current Sofpaq Version =" + strVersion);
                return strVersion;
            }
        }
        /// <summary>
        /// Builds a fresh list on each read from an XML file at a fixed absolute path; each SP with
        /// a non-empty Id becomes an "Id|Type|SID" entry in document order, duplicates kept.
        /// String.Format renders a missing attribute as empty, so Id "7", no Type and SID "x" gives
        /// "7||x".
        /// </summary>
        public static List<string> CrucialUpdateNeedList
        {
            get
            {
                List<string> listCrucialUpdateNeed = new List<string>();
                try
                {
                    // No existence check here: a missing file throws FileNotFoundException, which
                    // the handler below logs, leaving the list empty.
                    byte[] dataArray = File.ReadAllBytes(@"d:\CrucialUpdate.xml");
                    string strDataArray = System.Text.Encoding.UTF8.GetString(dataArray);
                    // Strip to referece only id attribute from xml doc.
                    XmlReaderSettings settings = new XmlReaderSettings();
                    settings.ConformanceLevel = ConformanceLevel.Fragment;
                    using (XmlReader reader = XmlReader.Create(new StringReader(strDataArray), settings))
                    {
                        while (reader.ReadToFollowing("SP"))
                        {
                            string tmpVer = reader.GetAttribute("Id");
                            string tmpType = reader.GetAttribute("Type");
                            string tmpSID = reader.GetAttribute("SID");
                            // Entries without an Id are dropped even if Type or SID is present.
                            if (!string.IsNullOrEmpty(tmpVer))
                            {
                                listCrucialUpdateNeed.Add(string.Format("{0}|{1}|{2}", tmpVer, tmpType, tmpSID));
                                // Count - 1 indexes the entry just added, so each item is logged
                                // as it is found.
                                LogMsg(E_LEVEL.NORMAL, "Cruical Upate Item =" + listCrucialUpdateNeed[listCrucialUpdateNeed.Count - 1]);
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Items added before a parse error stay in the returned list, unlike the
                    // version readers, which reset their result.
                    LogMsg(E_LEVEL.EXCEPTION, ex.ToString());
                }
                LogMsg(E_LEVEL.NORMAL, "Last Sofpaq Version =" + listCrucialUpdateNeed);
                return listCrucialUpdateNeed;
            }
        }
        /// <summary>
        /// Same parsing and entry format as CrucialUpdateNeedList, but read from
        /// Data\CrucialUpdatedList.xml under the application folder and only if that file exists,
        /// so a missing file gives an empty list with no exception logged.
        /// </summary>
        public static List<string> CrucialUpdatedList
        {
            get
            {

                // The local variable shares the property's name; inside the getter that name
                // refers to this list.
                List<string> CrucialUpdatedList = new List<string>();
                try
                {
                    string FilePath = string.Format(@"{0}Data\CrucialUpdatedList.xml", AppDomain.CurrentDomain.BaseDirectory);
                    if (File.Exists(FilePath))
                    {
                        byte[] dataArray = File.ReadAllBytes(FilePath);
                        string strDataArray = System.Text.Encoding.UTF8.GetString(dataArray);

                        // Strip to referece only id attribute from xml doc.
                        XmlReaderSettings settings = new XmlReaderSettings();
                        settings.ConformanceLevel = ConformanceLevel.Fragment;
                        using (XmlReader reader = XmlReader.Create(new StringReader(strDataArray), settings))
                        {
                            while (reader.ReadToFollowing("SP"))
                            {
                                string tmpVer = reader.GetAttribute("Id");
                                string tmpType = reader.GetAttribute("Type");
                                string tmpSID = reader.GetAttribute("SID");
                                if (!string.IsNullOrEmpty(tmpVer))
                                {
                                    CrucialUpdatedList.Add(string.Format("{0}|{1}|{2}", tmpVer, tmpType, tmpSID));
                                    LogMsg(E_LEVEL.NORMAL, "Cruical Upate Item =" + CrucialUpdatedList[CrucialUpdatedList.Count - 1]);

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    LogMsg(E_LEVEL.EXCEPTION, ex.ToString());
                }
                LogMsg(E_LEVEL.NORMAL, "Current Sofpaq Version =" + CrucialUpdatedList);
                return CrucialUpdatedList;
            }
        }       
    }
}
