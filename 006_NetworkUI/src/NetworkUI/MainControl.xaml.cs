/*
 * Hosts the network module inside a dashboard: the dashboard calls the IDashboardInterface
 * members, while the WPF Loaded event does the real setup. The first Loaded in the process opens a
 * named-pipe client, reads the Mode value from the current user's registry key and puts the
 * matching page into PageFrame, passing the pipe client and this control to it. Replies from the
 * pipe arrive in PipeClient_DataReceived, which parses application traffic records into the static
 * _appTrafficList and seeds a registry flag for dual-force replies. The two radio handlers swap
 * PageFrame between the settings page and the mode page, stopping the outgoing page's static timer
 * first and raising LayoutChanged through ILayoutMode.
 */
using CruiserLocalization;
using GoogleAnalyticsUtility;
using Microsoft.Win32;
using NetworkUI.PipeClient;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DashboardInterface;
using PipeClient;

namespace NetworkUI
{
    /// <summary>
    /// Layout states carried by LayoutChangedEventArgs: ADVANCED goes with showing the mode page
    /// and SETTING with showing the settings page.
    /// </summary>
    public enum LAYOUT_MODE
    {
        ADVANCED = 0,
        SETTING
    };

    public delegate void LayoutChangedEventHandler(object sender, LayoutChangedEventArgs e);

    /// <summary>
    /// Implemented by MainControl itself, where calling either method raises LayoutChanged with the
    /// matching LAYOUT_MODE.
    /// </summary>
    public interface ILayoutMode
    {
        event LayoutChangedEventHandler LayoutChanged;
        void LayoutAdvanceMode();
        void LayoutSettingMode();
    }

    public partial class MainControl : UserControl, IDashboardInterface, INotifyPropertyChanged, ILayoutMode
    {
        public event LayoutChangedEventHandler LayoutChanged;
        /// <summary>
        /// Static, so one analytics helper is shared by every MainControl in the process.
        /// </summary>
        private static GABase GAUtil = new GABase();
        private List<App> applist = new List<App>();
        NetworkPipeClient pipeClient = null;
        private ILayoutMode layoutMode = null;
        /// <summary>
        /// Static, so the setup in NetworkUI_Loaded runs once per process rather than once per
        /// control instance or per Loaded event.
        /// </summary>
        private static bool bWindowIsLoaded = false;
        /// <summary>
        /// Static and overwritten by every constructor call; the first Loaded measures its load
        /// time from it.
        /// </summary>
        static DateTime dtLaunchTime;

        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        /// <summary>
        /// Static and public: every parsed application record is appended here, and nothing in this
        /// class removes entries.
        /// </summary>
        public static List<AppTraffic> _appTrafficList = new List<AppTraffic>();

        public MainControl()
        {
            dtLaunchTime = System.DateTime.Now;
            InitializeComponent();
            // Loaded can fire again whenever the control re-enters the visual tree, which is why
            // the handler is guarded by bWindowIsLoaded.
            this.Loaded += new RoutedEventHandler(NetworkUI_Loaded);
        }

        private void PipeClient_PipeConnected(object sender)
        {

        }

        string IDashboardInterface.interfaceVersion
        {
            get { throw new NotImplementedException(); }
        }

        string IDashboardInterface.moduleName
        {
            // Fixed module name; show() uses the same string for its analytics page view.
            get { return "NetworkBooster"; }
        }

        void IDashboardInterface.initialize()
        {

        }

        void IDashboardInterface.uninitialize()
        {

        }

        /// <summary>
        /// Each time the dashboard shows the module an analytics view is sent; the return value is
        /// always 0.
        /// </summary>
        int IDashboardInterface.show()
        {
            GAUtil.SetCustomDimension(19, "NetworkBooster");
            GAUtil.SendView("/NetworkBooster");
            return 0;
        }

        int IDashboardInterface.hide()
        {
            return 0;
        }

        BitmapImage IDashboardInterface.getModuleLogoImage()
        {
            // A new BitmapImage is built from the NetworkUI assembly's embedded resource on every
            // call.
            return new BitmapImage(new Uri("pack://application:,,,/NetworkUI;component/images/networkSpeed_active.png", UriKind.Absolute));
        }

        BitmapImage IDashboardInterface.getModuleLogoImage2()
        {
            return null;
        }

        private void NetworkUI_Loaded(object sender, RoutedEventArgs e)
        {
            if (!bWindowIsLoaded)
            {
                // Merges the localized NetworkUI string dictionary into this control's resources.
                Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("NetworkUI"));
                pipeClient = new NetworkPipeClient("\\\\.\\pipe\\HPCruiserPipeNetwork");
                // 650 bytes matches the payload size NetworkPipeClient allocates, and
                // COMMAND_APPLICATION_DETAIL parsing reads up to byte 647 of a reply.
                pipeClient.SetBufferSize(650);
                pipeClient.PipeConnected += new PipeConnectedEventHandler(PipeClient_PipeConnected);
                pipeClient.Connect();
                pipeClient.DataReceived += new DataReceivedEventHandler(PipeClient_DataReceived);
                Microsoft.Win32.SystemEvents.PowerModeChanged += OnPowerModeChanged;

                // CreateSubKey opens the key or creates it if it is absent, so networkKey is not null
                // here.
                RegistryKey networkKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Network");
                // Mode selects the first page: a missing value is written as DWORD 0 and handled
                // like 0; 0 gives PageOffAuto with true, 1 gives PageOffAuto with false, 2 gives
                // PageCustom, and any other number leaves PageFrame as it was. Convert.ToInt32
                // also accepts a numeric string value such as "1".
                Object modeValue = networkKey.GetValue("Mode");
                // From here on, radio clicks raise LayoutChanged through this interface reference;
                // it is assigned only in this first Loaded.
                layoutMode = this;

                if (modeValue == null)
                {
                    networkKey.SetValue("Mode", 0, RegistryValueKind.DWord);
                    networkKey.Close();
                    PageFrame.Content = new PageOffAuto(pipeClient, true, this);
                }
                else
                {
                    if (Convert.ToInt32(modeValue) == 0)
                    {
                        PageFrame.Content = new PageOffAuto(pipeClient, true, this);
                    }
                    else if (Convert.ToInt32(modeValue) == 1)
                    {
                        PageFrame.Content = new PageOffAuto(pipeClient, false, this);
                    }
                    else if (Convert.ToInt32(modeValue) == 2)
                    {
                        PageFrame.Content = new PageCustom(pipeClient, this);
                    }
                }

                // The mode tab starts selected, and both radio buttons, the tab and its border are
                // then hidden, so these radio buttons cannot be clicked on screen.
                rdoOpt.IsChecked = true;
                rdoSettings.IsChecked = false;

                rdoSettings.Visibility = Visibility.Hidden;
                brdTab1.Visibility = Visibility.Hidden;
                tab1.Visibility = Visibility.Hidden;
                rdoOpt.Visibility = Visibility.Hidden;

                // Set only after setup finishes, so a later Loaded skips creating a second pipe
                // client and adding duplicate event subscriptions.
                bWindowIsLoaded = true;

                // Elapsed time since the most recent constructor call, sent as a timing event for
                // this first load.
                TimeSpan timing = System.DateTime.Now - dtLaunchTime;
                GAUtil.SendTiming(timing, "NetworkBooster", "LoadDashboard", timing.Milliseconds.ToString());
            }
        }

        private void OnPowerModeChanged(object sender, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            Microsoft.Win32.PowerModes modes = e.Mode;

            switch (modes)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    //resume
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Called for each reply from the pipe; only COMMAND_APPLICATION_DETAIL and
        /// COMMAND_INIT_DUALFORCE are acted on, and every other id just breaks out.
        /// </summary>
        public void PipeClient_DataReceived(object sender, PipeData rc)
        {
            int cmdID = rc.commandId;

            switch (cmdID)
            {
                case (int)NetworkCommandID.COMMAND_APPLICATION_DETAIL:
                    // The record's first 520 bytes are a UTF-16 path (260 chars) and the next 104
                    // bytes a UTF-16 name (52 chars), each zero-padded; Trim('\0') strips that
                    // padding from both ends.
                    string appPath = new string(Encoding.Unicode.GetChars(rc.Data, 0, 520));
                    appPath = appPath.Trim('\0');
                    string appName = new string(Encoding.Unicode.GetChars(rc.Data, 520, 104));
                    appName = appName.Trim('\0');
                    // Names on this list are matched case-insensitively by lowercasing, or
                    // uppercasing for the upper-case literals, and are dropped; every other name
                    // becomes an AppTraffic entry.
                    if (appName.ToLower() == "CcmExec.exe".ToLower() || appName.ToLower() == "csrss.exe" || appName.ToLower() == "userinit.exe" || appName.ToLower() == "alg.exe" || appName.ToLower() == "WebClient".ToLower() || appName.ToLower() == "wlcomm.exe"
                    || appName.ToLower() == "winlogon.exe" || appName.ToLower() == "jqs.exe" || appName.ToLower() == "lsass.exe" || appName.ToUpper() == "ADVAPI32.DLL" || appName.ToUpper() == "USER32.DLL" || appName.ToLower() == "kernel32.dll"
                    || appName.ToLower() == "ole32.dll" || appName.ToLower() == "RPCRT4.dll".ToLower() || appName.ToLower() == "WINHTTP.dll".ToLower() || appName.ToLower() == "ntdll.dll" || appName.ToLower() == "WININET.dll".ToLower() || appName.ToLower() == "WS2_32.dll".ToLower()
                    || appName.ToLower() == "Dnscache".ToLower() || appName.ToLower() == "IxiaEndpoint".ToLower() || appName.ToLower() == "PolicyAgent".ToLower() || appName.ToLower() == "system" || appName.ToLower() == "SNMPTRAP".ToLower() || appName.ToLower() == "SSDPSRV".ToLower()
                    || appName.ToLower() == "cimserver" || appName.ToLower() == "schedule" || appName.ToLower() == "eventlog" || appName.ToLower() == "CryptSvc".ToLower() || appName.ToUpper() == "QWAVE" || appName.ToLower() == "RpcSs".ToLower()
                    || appName.ToLower() == "W32Time".ToLower() || appName.ToLower() == "services.exe" || appName.ToLower() == "wininit.exe" || appName.ToLower() == "end" || appName.ToLower() == "taskmgr.exe"
                    || appName.ToLower() == "taskeng.exe" || appName.ToLower() == "notepad.exe" || appName.ToLower() == "mspaint.exe" || appName.ToLower() == "msvsmon.exe" || appName.ToLower() == "cmd.exe"
                    || appName.ToLower() == "wermgr.exe" || appName.ToLower() == "mmc.exe" || appName.ToLower() == "explorer.exe" || appName.ToLower() == "ChtIME.exe".ToLower() || appName.ToLower() == "runSW.exe".ToLower()
                    || appName.ToLower() == "igfxEM.exe".ToLower() || appName.ToLower() == "igfxHK.exe".ToLower() || appName.ToLower() == "igfxCUIService.exe".ToLower() || appName.ToLower() == "igfxTray.exe".ToLower()
                    || appName.ToLower() == "perfmon.exe" || appName.ToLower() == "PresentationFontCache.exe".ToLower() || appName.ToLower() == "SearchIndexer.exe".ToLower() || appName.ToLower() == "SearchFilterHost.exe".ToLower()
                    || appName.ToLower() == "spoolsv.exe" || appName.ToLower() == "dashost.exe" || appName.ToLower() == "dwm.exe" || appName.ToLower() == "WUDFHost.exe".ToLower() || appName.ToLower() == "dnscache")
                    {

                    }
                    else
                    {
                        // Counters follow the name at fixed offsets: upload 624, download 628,
                        // priority 632 and blocked 636, each 4 bytes, then an 8-byte order at 640
                        // ending at byte 647. For example a record with 100 down and 20 up gets
                        // ItemTotalBandwidth 120; the uint sum wraps instead of throwing in the
                        // default unchecked context.
                        uint uploadspeed = BitConverter.ToUInt32(rc.Data, 624);
                        uint priority = BitConverter.ToUInt32(rc.Data, 632);
                        uint downloadspeed = BitConverter.ToUInt32(rc.Data, 628);
                        uint blocked = BitConverter.ToUInt32(rc.Data, 636);
                        ulong order = BitConverter.ToUInt64(rc.Data, 640);
                        _appTrafficList.Add(new AppTraffic() { ItemAppName = appName, ItemDL = downloadspeed, ItemUL = uploadspeed, ItemBlk = blocked, ItemPri = priority, ItemOrder = order, ItemPath = appPath, ItemTotalBandwidth = downloadspeed + uploadspeed });
                    }
                    break;
                case (int)NetworkCommandID.COMMAND_SET_MODE:
                    break;
                case (int)NetworkCommandID.COMMAND_GET_ADAPTER:
                    break;
                case (int)NetworkCommandID.COMMAND_SET_PRIORITY:
                    break;
                case (int)NetworkCommandID.COMMAND_SET_BLOCKED:
                    break;
                case (int)NetworkCommandID.COMMAND_INIT_DUALFORCE:
                    {
                        // A dual-force reply carries four 32-bit values at offsets 0, 4, 8 and 12.
                        uint download = BitConverter.ToUInt32(rc.Data, 0);
                        uint upload = BitConverter.ToUInt32(rc.Data, 4);
                        uint download1 = BitConverter.ToUInt32(rc.Data, 8);
                        uint upload1 = BitConverter.ToUInt32(rc.Data, 12);

                        RegistryKey networkKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Network");
                        // DualSupport is seeded with DWORD 0 only when absent; an existing value
                        // is left untouched.
                        object dualsupport = networkKey.GetValue("DualSupport");
                        if (dualsupport == null)
                        {
                            networkKey.SetValue("DualSupport", 0, RegistryValueKind.DWord);
                        }
                    }
                    break;
                case (int)NetworkCommandID.COMMAND_SET_DUALFORCE:
                    break;
                case (int)NetworkCommandID.COMMAND_DUALFORCE_STATE:
                    break;
                default:
                    break;
            }
        }

        /// <summary>
        /// Switches to the settings page. At most one page timer is stopped here: PageCustom's is
        /// checked first, and PageOffAuto's only when PageCustom's is already null; the stopped
        /// timer's static reference is then cleared.
        /// </summary>
        private void rdoSettings_Click(object sender, RoutedEventArgs e)
        {
            GAUtil.SetCustomDimension(19, "NetworkBooster");
            GAUtil.SendView("/NetworkBooster");
   
            if (PageCustom.dispatcherTimer != null)
            {
                PageCustom.dispatcherTimer.Stop();
                PageCustom.dispatcherTimer = null;
            }
            else
            {
                if (PageOffAuto.dispatcherTimer != null)
                {
                    PageOffAuto.dispatcherTimer.Stop();
                    PageOffAuto.dispatcherTimer = null;
                }
            }

            // LayoutChanged with SETTING is raised before the page is replaced; layoutMode must
            // already have been set by the first Loaded.
            layoutMode.LayoutSettingMode();
            PageFrame.Content = new PageSettings(pipeClient, this);
        }

        /// <summary>
        /// Reopens the registry key on each click and rebuilds the mode page with the same Mode
        /// mapping as NetworkUI_Loaded, after raising LayoutChanged with ADVANCED and stopping the
        /// settings page's static timer.
        /// </summary>
        private void rdoOpt_Click(object sender, RoutedEventArgs e)
        {
            RegistryKey networkKey = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Network");
            layoutMode.LayoutAdvanceMode();           

            GAUtil.SetCustomDimension(19, "NetworkBooster");
            GAUtil.SendView("/NetworkBooster");
            Object modeValue = networkKey.GetValue("Mode");
            if (PageSettings.dispatcherTimer != null)
            {
                PageSettings.dispatcherTimer.Stop();
                PageSettings.dispatcherTimer = null;
            }
            if (modeValue == null)
            {
                networkKey.SetValue("Mode", 0, RegistryValueKind.DWord);
                networkKey.Close();
                PageFrame.Content = new PageOffAuto(pipeClient, true, this);
            }
            else
            {
                if (Convert.ToInt32(modeValue) == 0)
                {
                    PageFrame.Content = new PageOffAuto(pipeClient, true, this);
                }
                else if (Convert.ToInt32(modeValue) == 1)
                {
                    PageFrame.Content = new PageOffAuto(pipeClient, false, this);
                }
                else if (Convert.ToInt32(modeValue) == 2)
                {
                    PageFrame.Content = new PageCustom(pipeClient, this);
                }
            }
            rdoOpt.IsChecked = true;
            rdoSettings.IsChecked = false;
        }

        bool IDashboardInterface.isPlatformSupported()
        {
            bool nwSupported = false;

            // Supported is unboxed straight to int, so it must be stored as a DWORD. Only 1 means
            // supported; a missing value reads as 0.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator").CreateSubKey("Network"))
            {
                if ((int) key.GetValue("Supported", 0) == 1)
                {
                    nwSupported = true;
                }
                else
                {
                    nwSupported = false;
                }
            }
            return nwSupported;
        }

        private void ShowonScreen()
        {
            for (int i = 0; i < applist.Count; i++)
            {
            }
            applist.Clear();
        }

        public void LayoutAdvanceMode()
        {
            // The null check covers the case where nothing has subscribed to LayoutChanged.
            if (this.LayoutChanged != null)
            {
                this.LayoutChanged(this, new LayoutChangedEventArgs(LAYOUT_MODE.ADVANCED));
            }
        }

        public void LayoutSettingMode()
        {
            // Same subscriber check as LayoutAdvanceMode, raising SETTING instead.
            if (this.LayoutChanged != null)
            {
                this.LayoutChanged(this, new LayoutChangedEventArgs(LAYOUT_MODE.SETTING));
            }
        }
    }
}
