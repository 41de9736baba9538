/*
 * Shows the machine's graphics adapters as a row of GpuButton controls and requests a switch by
 * writing one token (a GPU name, "eGPUAuto" or "dGPUOnly") into gpu.not in the temp folder on a
 * background task. Thunderbolt dock arrivals and removals arrive as WMI events that bump static
 * counters, and two 500 ms DispatcherTimers drain those counters; once one reaches zero they queue
 * HandleTB3DeviceIn or HandleTB3DeviceOut on the UI thread. Those handlers, HandleGPUOnLoad and
 * the plug-in/plug-out handlers call UpdateUI to rebuild the buttons from GPU.EnumDevices, then
 * pick a button and record it in the static gpuSelected. The owner plugs in through the public
 * EventHandler fields, and only handlers already assigned when Page_Loaded runs see the load-time
 * notifications; when SwitchEvent is set, clicks go to it instead of switching here.
 */
using CruiserLocalization;
using CruiserUtility;
using DashboardInterface;
using GoogleAnalyticsUtility;
using GPUSwitch.Managers;
using GPUSwitch.SubControls;
using Microsoft.Win32;
using PipeClient;
using Mellaza.Managers;
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace GPUSwitch
{
    /// <summary>
    /// Interaction logic for PageGPU.xaml
    /// </summary>
    public partial class PageGPU : Page
    {
        /// <summary>
        /// Static, so every PageGPU instance shares it; each GPU.EnumDevices call replaces the
        /// whole list rather than merging into it.
        /// </summary>
        static List<GPU> gpuDevices = new List<GPU>();
        /// <summary>
        /// Built once, when the type initializes, from the application base directory;
        /// BaseDirectory already ends with a separator, so plain concatenation yields a file beside
        /// the executable.
        /// </summary>
        public static string CONFIG_FILE = AppDomain.CurrentDomain.BaseDirectory + "Shiva.ini";
        /// <summary>
        /// Static guard: Page_Loaded does its one-time setup (tray icon, WMI watchers, timer hooks)
        /// once per process, even if the page is loaded again or a second instance is created.
        /// </summary>
        static bool bWindowIsLoaded = false;
        /// <summary>
        /// Last button chosen by a press or switch method; UpdateUI creates new button objects, so
        /// it re-applies the highlight by comparing Desc text rather than object identity.
        /// </summary>
        static GpuButton gpuSelected = null;
        /// <summary>
        /// Owner callbacks, raised through Dispatcher.BeginInvoke with a two-element string array;
        /// the array becomes the argument list, so the first element ("in", "out", a GPU name, an
        /// analytics label or a problem code) arrives as the sender and the EventArgs is null.
        /// </summary>
        public EventHandler TB3InEvent;
        public EventHandler TB3OutEvent;
        public EventHandler GaEvent;
        public EventHandler SwitchEvent;
        public EventHandler GpuErrorNotify;

        /// <summary>
        /// Tray icon parts, created in InitializeTray; the icon is disposed by AppExit or
        /// Optimize_Unloaded, whichever runs first.
        /// </summary>
        private System.Windows.Forms.NotifyIcon notifyIcon1;
        private System.Windows.Forms.ContextMenu contextMenu1;
        private System.Windows.Forms.MenuItem menuItem1;
        private System.Windows.Forms.MenuItem menuItem2;

        private const string SupportedVendor = "TUL THUNDERBOLT 3";
        /// <summary>
        /// Watcher returned by WMIManager.ListenTB3Event; it delivers dock events to
        /// TB3EventHandler for the life of the page.
        /// </summary>
        private ManagementEventWatcher tb3Watcher;
        /// <summary>
        /// Container passed to the NotifyIcon constructor so the icon is registered as one of its
        /// components.
        /// </summary>
        private IContainer components;

        /// <summary>
        /// Watchers for the two registry-value subscriptions set up in TESTWmiChangeEvent.
        /// </summary>
        private ManagementEventWatcher inTestwatcher;
        private ManagementEventWatcher outTestwatcher;

        /// <summary>
        /// Replaced in OnOffChanged by the slider's ThumbBrush resource before any property is set
        /// on it.
        /// </summary>
        LinearGradientBrush myBrush = new LinearGradientBrush();
        string _defaultGPU = string.Empty;
        /// <summary>
        /// Switch requests leave the page through this file: SwitchGPU and EnabledDiscreteGPU
        /// overwrite it with a single token and no line ending, so a reader sees only the latest
        /// request.
        /// </summary>
        private static string CLIENT2HOST_FILE = Path.Combine(Path.GetTempPath(), "gpu.not");

        /// <summary>
        /// P/Invoke to the shell's notification-area function, taking the managed NOTIFYICONDATA
        /// layout declared below; CharSet.Auto marshals its strings as UTF-16 on current Windows.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Auto)]
        private static extern int Shell_NotifyIcon(int message, NOTIFYICONDATA pnid);

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class NOTIFYICONDATA
        {
            /// <summary>
            /// The shell reads cbSize to learn which layout it was handed, so it holds the
            /// marshaled size of this class, not a managed size.
            /// </summary>
            public int cbSize = Marshal.SizeOf(typeof(NOTIFYICONDATA));
            public IntPtr hWnd;
            public int uID = 0;
            public int uFlags = 0;
            public int uCallbackMessage = 0;
            public IntPtr hIcon;
            /// <summary>
            /// ByValTStr copies each string into a fixed inline buffer of the given character count
            /// (128, 256, 64) inside the structure instead of passing a pointer.
            /// </summary>
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string szTip = null;
            public int dwState = 0;
            public int dwStateMask = 0;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 256)] public string szInfo = null;
            public int uTimeoutOrVersion = 0;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string szInfoTitle = null;
            public int dwInfoFlags = 0;
        }

        /// <summary>
        /// Both timers tick on the UI dispatcher every 500 ms; each tick removes one count, so a
        /// burst of three events with no more arriving takes four ticks (3, 2, 1, 0, then fire),
        /// about 2 s, before the handler is queued.
        /// </summary>
        private DispatcherTimer tb3DeviceInTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
        private DispatcherTimer tb3DeviceOutTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
        /// <summary>
        /// Static and shared by the WMI handlers and the two timers; when one direction fires, the
        /// other direction's counter is reset to zero.
        /// </summary>
        private static int tb3DeviceInCount = 0;
        private static int tb3DeviceOutCount = 0;

        /// <summary>
        /// Every SendEvent in this page is preceded by SetCustomDimension(19, "GraphicsSwitcher")
        /// on this object.
        /// </summary>
        private GABase GAUtil = new GABase();
        private GAEventCommandParam param = new GAEventCommandParam();

        /// <summary>
        /// Vendor list from the last WMIManager.QueryTB3Vendor call made by the plug-in and
        /// plug-out handlers; it starts empty, so the first plug-in message always runs a fresh
        /// query.
        /// </summary>
        private List<string> _thunderboltVendor = new List<string>();

        /// <summary>
        /// Opens the settings key under HKEY_CURRENT_USER, creating it when absent, and returns
        /// ActiveModuleName as text, or null when the value does not exist.
        /// </summary>
        private string ActiveModuleName
        {
            get
            {
                RegistryKey subKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\Settings");
                var value = subKey.GetValue("ActiveModuleName");
                subKey.Close();

                if (value != null)
                    return value.ToString();
                else
                    return null;
            }
        }

        /// <summary>
        /// Merges the localized "GPUSwitch" dictionary before anything reads Resources, so the
        /// LangGSSystemTray* lookups in InitializeTray can find their text; the power-mode
        /// subscription lets OnPowerChange re-check the dock after resume.
        /// </summary>
        public PageGPU()
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("GPUSwitch"));
            this.Loaded += new RoutedEventHandler(Page_Loaded);
            Microsoft.Win32.SystemEvents.PowerModeChanged += new Microsoft.Win32.PowerModeChangedEventHandler(OnPowerChange);
        }

        /// <summary>
        /// Runs setup in a fixed order: saved settings, tray icon, dock check, WMI watcher, timer
        /// hooks, a first UpdateUI, then the registry watchers; the HandleGPUOnLoad queued here
        /// runs after this method returns, so it sees the buttons UpdateUI built.
        /// </summary>
        private void Page_Loaded(System.Object sender, System.Windows.RoutedEventArgs e)
        {
            if (bWindowIsLoaded == true)
            {
                return;
            }

            bWindowIsLoaded = true;
            InitalControls();
            InitializeTray();

            var mainWindow = System.Windows.Application.Current.MainWindow;

            // A dock is counted as present only when some Thunderbolt vendor string equals
            // "IXVEVO" exactly; any other vendor is handled as no dock.
            var vendor = WMIManager.QueryTB3Vendor().FirstOrDefault(x => x == "IXVEVO");
            // With no dock only TB3OutEvent is raised; no button is pressed, and the panel still
            // comes from the UpdateUI call further down.
            if (vendor == null)
            {
                if (TB3OutEvent != null)
                    this.Dispatcher.BeginInvoke(TB3OutEvent, new string[] { "out", null });
            }
            else
            {
                // Both elements are null, so HandleGPUOnLoad receives a null sender and null
                // EventArgs.
                this.Dispatcher.BeginInvoke(new EventHandler(HandleGPUOnLoad), new string[2]);
            }

            tb3Watcher = WMIManager.ListenTB3Event(TB3EventHandler);

            // The Tick handlers are attached here, while the timers are started only from the WMI
            // handlers once events arrive.
            tb3DeviceInTimer.Tick += new EventHandler(TB3DeviceInEventQueue);
            tb3DeviceOutTimer.Tick += new EventHandler(TB3DeviceOutEventQueue);
            UpdateUI();
            
            TESTWmiChangeEvent();
        }

        /// <summary>
        /// Decodes the payload in rc.Data by commandId: the long, int and double branches read a
        /// value at offset 0 through Utility.RawDeserialize, and only the first branch shows its
        /// value, in a message box.
        /// </summary>
        private void PipeClient_DataReceived(object sender, PipeData rc)
        {
            if (rc.commandId == DashboardCommands.HID_EVENT_MSG_A)
            {
                var result = (long)Utility.RawDeserialize(rc.Data, 0, typeof(long));
                MessageBox.Show(string.Format("value={0}", result));
            }
            else if (rc.commandId == (Int32)AppCommands.A_GetCurrentValvaraKey)
            {
                // Reads 2048 bytes from offset 0 as UTF-16, i.e. 1024 characters; GetChars throws
                // ArgumentOutOfRangeException when rc.Data holds fewer bytes.
                var result = new string(Encoding.Unicode.GetChars(rc.Data, 0, 2048));
                result.Trim('\0');
            }
            else if (rc.commandId == (Int32)AppCommands.A_SimpleTask)
            {
                var result = (int)Utility.RawDeserialize(rc.Data, 0, typeof(int));
            }
            else if (rc.commandId == (Int32)AppCommands.A_ComplicatedTask)
            {
                var result = (double)Utility.RawDeserialize(rc.Data, 0, typeof(double));
            }
        }

        private void Client_PipeConnected(object sender)
        {
        }

        /// <summary>
        /// An empty setting means it was never saved, and the slider keeps its XAML value. A saved
        /// value must be "0" or "1": it is converted to an int and used to index the two-entry
        /// label array, so "2" throws IndexOutOfRangeException and non-numeric text throws
        /// FormatException.
        /// </summary>
        private void InitalControls()
        {
            if (ConfigManager.AutoSwitchSetting != string.Empty)
            {
                // When OnOffChanged handles this slider's value changes, nothing is rewritten or
                // resent here, because it compares the new value with the setting just read and
                // they match.
                AutoSwitchSlider.Value = Convert.ToInt32(ConfigManager.AutoSwitchSetting);
                string[] OnOff = { "OFF", "ON" };
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("Launch", "ReadSavedAuto-SwitchMode", OnOff[Convert.ToInt32(ConfigManager.AutoSwitchSetting)], 1);
            }
            if (ConfigManager.LaunchWhenConnectedSetting != string.Empty)
            {
                LaunchSlider.Value = Convert.ToInt32(ConfigManager.LaunchWhenConnectedSetting);
                string[] OnOff = { "OFF", "ON" };
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("Launch", "ReadSavedAuto-LaunchMode", OnOff[Convert.ToInt32(ConfigManager.LaunchWhenConnectedSetting)], 1);
            }
        }

        /// <summary>
        /// Builds a three-entry context menu (open, separator, exit) and shows the icon. The
        /// resource indexer returns null for a missing key, so ToString would throw if the
        /// localized dictionary lacked an entry.
        /// </summary>
        private void InitializeTray()
        {
            components = new System.ComponentModel.Container();
            contextMenu1 = new System.Windows.Forms.ContextMenu();
            menuItem1 = new System.Windows.Forms.MenuItem();
            menuItem2 = new System.Windows.Forms.MenuItem();

            // Initialize contextMenu1
            this.contextMenu1.MenuItems.Add(this.menuItem1);
            this.contextMenu1.MenuItems.Add("-");
            this.contextMenu1.MenuItems.Add(this.menuItem2);

            // Initialize menuItem1
            this.menuItem1.Index = 0;
            this.menuItem1.Text = this.Resources["LangGSSystemTrayOpen"].ToString();

            // The open item's check mark mirrors the saved startup setting; clicking the item does
            // not change it.
            this.menuItem1.Checked = ConfigManager.StartupSetting;
            // The open item shares the double-click handler, so both paths show the window the
            // same way.
            this.menuItem1.Click += new System.EventHandler(this.notifyIcon1_DoubleClick);
            this.menuItem1.Break = true;

            // Initialize menuItem2
            this.menuItem2.Index = 2;
            this.menuItem2.Text = this.Resources["LangGSSystemTrayExit"].ToString();
            this.menuItem2.Click += new System.EventHandler(this.AppExit);

            notifyIcon1 = new System.Windows.Forms.NotifyIcon(components);
            string path = string.Format(@"{0}{1}", AppDomain.CurrentDomain.BaseDirectory, "Valvara-Control-icon-vectors_64.ico");
            // The icon stream comes from a pack URI embedded in the GPUSwitch assembly, not from a
            // file on disk.
            notifyIcon1.Icon = new System.Drawing.Icon(Application.GetResourceStream(new Uri("pack://application:,,,/GPUSwitch;component/images/hpomen.ico", UriKind.Absolute)).Stream);
            notifyIcon1.ContextMenu = contextMenu1;
            // The language is set before GetString so the tooltip text follows the current UI
            // culture.
            TranslationManager.Lang = System.Globalization.CultureInfo.CurrentUICulture.Name;
            notifyIcon1.Text = TranslationManager.GetString(Strings.APP_NAME);
            notifyIcon1.Visible = true;
            notifyIcon1.DoubleClick += new EventHandler(notifyIcon1_DoubleClick);
        }


        /// <summary>
        /// Makes the window visible and asks it to restore; the block below runs only if the window
        /// still reads as minimized after that request.
        /// </summary>
        void notifyIcon1_DoubleClick(object Sender, EventArgs e)
        {
            var mainWindow = System.Windows.Application.Current.MainWindow;
            mainWindow.Visibility = Visibility.Visible;

            SystemCommands.RestoreWindow(mainWindow);
            if (mainWindow.WindowState == WindowState.Minimized)
            {
                if (GaEvent != null)
                {
                    // The "SystemTrayOpen" label reaches GaEvent as its sender argument.
                    this.Dispatcher.BeginInvoke(GaEvent, new string[] { "SystemTrayOpen", null });
                }
                mainWindow.ShowInTaskbar = true;
                mainWindow.WindowState = WindowState.Normal;
                mainWindow.Activate();
                // Setting Topmost on and straight off brings the window in front of other windows
                // without leaving it always on top.
                mainWindow.Topmost = true;
                mainWindow.Topmost = false;
                mainWindow.Focus();
            }
        }


        /// <summary>
        /// Reports the exit to GaEvent and removes the tray icon; the page makes no shutdown call
        /// of its own.
        /// </summary>
        void AppExit(Object Sender, EventArgs e)
        {
            if (GaEvent != null)
            {
                this.Dispatcher.BeginInvoke(GaEvent, new string[] { "ExitFromSysTray", null });
            }

            // Disposing and nulling the icon lets Optimize_Unloaded, which runs the same check,
            // skip it afterwards.
            if (notifyIcon1 != null)
            {
                notifyIcon1.Dispose();
                notifyIcon1 = null;
            }
        }

        private void Bgworker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

        }

        private void Bgworker_DoWork(object sender, DoWorkEventArgs e)
        {
        }


        /// <summary>
        /// Has the HwndSource hook signature for WM_DEVICECHANGE. On a device arrival or removal,
        /// lparam is read as a DEV_BROADCAST_DEVICEINTERFACE and work is queued to the dispatcher.
        /// handled is set to false, so other hooks and default processing still see every message.
        /// </summary>
        private IntPtr Win32EventHandler(IntPtr hwnd, Int32 msg, IntPtr wparam, IntPtr lparam, ref Boolean handled)
        {
            const int WM_DEVICECHANGE = 0x0219;
            const int DBT_DEVICEARRIVAL = 0x8000;
            const int DBT_DEVICEREMOVECOMPLETE = 0x8004;

            if (msg == WM_DEVICECHANGE)
            {
                switch ((int)wparam)
                {
                    case DBT_DEVICEREMOVECOMPLETE:
                        {
                            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- Win32 Video adapter plug out ---");
                            DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE info = (DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lparam, typeof(DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE));
                            string id = DeviceMgr.ConvertID(info.dbcc_name).ToUpper();
                            // The plug-out handler is queued with null arguments; it decides from
                            // the cached and freshly queried vendor lists, not from the device id.
                            this.Dispatcher.BeginInvoke(new EventHandler(HandleGPUPlugOut), new string[2]);
                        }
                        break;
                    case DBT_DEVICEARRIVAL:
                        {
                            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- Win32 Video adapter plug in ---");
                            DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE info = (DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE)Marshal.PtrToStructure(lparam, typeof(DeviceMgr.DEV_BROADCAST_DEVICEINTERFACE));
                            string id = DeviceMgr.ConvertID(info.dbcc_name).ToUpper();
                            // The upper-cased interface id is passed as the sender, which
                            // HandleGPUPlugIn requires to be non-null.
                            this.Dispatcher.BeginInvoke(new EventHandler(HandleGPUPlugIn), new string[] { id, null });
                        }
                        break;

                }
            }

            handled = false;
            return IntPtr.Zero;
        }

        /// <summary>
        /// Acts only when a dock arrives that was not already cached and the system lists a "UMA",
        /// a "DGPU" and an "EGPU" entry; any missing class logs and returns before the UI is
        /// touched. A disabled "UMA" entry is logged but does not stop the switch.
        /// </summary>
        private void HandleGPUPlugIn(object obj, EventArgs arg)
        {
            if (((string)obj) == null)
                return;
            // A cached IXVEVO entry means the dock was already handled, so repeated arrival
            // messages for the same dock are dropped before any WMI query.
            var vendor = _thunderboltVendor.FirstOrDefault(x => x == "IXVEVO");
            if (vendor != null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "IXVEVO Gaming Thunderbolt device is existed.");
                return;
            }

            // The cache is refreshed only here and in HandleGPUPlugOut, so it reflects the vendor
            // list as of the last plug event.
            _thunderboltVendor = WMIManager.QueryTB3Vendor();
            vendor = _thunderboltVendor.FirstOrDefault(x => x == "IXVEVO");
            if (vendor == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Thunderbolt device vendor is not IXVEVO.");
                return;
            }

            // This enumeration serves only for the checks below; UpdateUI enumerates again before
            // building buttons.
            gpuDevices = GPU.EnumDevices();

            var iGPU = gpuDevices.FirstOrDefault(x => x.Type == "UMA");
            if (iGPU == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect iGPU in the system.");
                return;
            }
            if (iGPU.State == "CM_PROB_DISABLED")
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Warning, Detected iGPU is disabled");
            }

            var dGPU = gpuDevices.Where(x => x.Type == "DGPU").ToList();
            if (dGPU.Count == 0)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect dGPU in the system.");
                return;
            }
            var eGPU = gpuDevices.Where(x => x.Type == "EGPU").ToList();
            if (eGPU.Count == 0)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect eGPU in the system.");
                return;
            }

            UpdateUI();
            PressExternalGPUButton();
        }

        /// <summary>
        /// Mirror of HandleGPUPlugIn: it acts only when the cache held the dock vendor and a fresh
        /// query no longer does. Either way the fresh list replaces the cache, so the next arrival
        /// queries again.
        /// </summary>
        private void HandleGPUPlugOut(object obj, EventArgs arg)
        {
            var vendor = _thunderboltVendor.FirstOrDefault(x => x == "IXVEVO");
            if (vendor == null)
            {
                return;
            }

            _thunderboltVendor = WMIManager.QueryTB3Vendor();
            vendor = _thunderboltVendor.FirstOrDefault(x => x == "IXVEVO");
            if (vendor != null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Detected IXVEVO Gaming box Thunderbolt device");
                return;
            }

            UpdateUI();
            EnableInternalGPUButtonOnly();
        }

        private void UpdateUIEvent(object obj, EventArgs arg)
        {
            UpdateUI();
        }

        /// <summary>
        /// Rebuilds the panel from a fresh enumeration: "DGPU" buttons (or a placeholder), then
        /// "EGPU" buttons (or a placeholder), then the old selection's highlight. Example: devices
        /// [UMA "A", EGPU "B"] give a disabled "A" button with the auto-switch panel hidden, plus
        /// an enabled "B" button, and gpusName becomes "A,None,B".
        /// </summary>
        private void UpdateUI(bool forceHiding = false)
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- UpdateUI ----\n");

            // Clearing first keeps repeated calls from stacking duplicate buttons.
            _gpuPanel.Children.Clear();
            sbAutoSwith.Visibility = System.Windows.Visibility.Visible;
            gpuDevices = GPU.EnumDevices();
            string iGPUInfo = "None";
            string dGPUInfo = "None";
            string eGPUInfo = "None";

            var iGPU = gpuDevices.FirstOrDefault(x => x.Type == "UMA");
            List<GPU> dGPU = gpuDevices.Where(x => x.Type == "DGPU").ToList(); ;
            List<GPU> eGPU = gpuDevices.Where(x => x.Type == "EGPU").ToList();
            if (iGPU != null)
            {
                iGPUInfo = iGPU.Desc;
            }
            if (dGPU.Count > 0)
            {
                dGPUInfo = dGPU[0].Desc;
            }
            if (eGPU.Count > 0)
            {
                eGPUInfo = eGPU[0].Desc;
            }
            // The three first descriptions are stored comma-joined under HKEY_CURRENT_USER, with
            // "None" for an absent class.
            RegistryKey subKey = Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\GPU Switcher");
            string gpus = string.Format("{0},{1},{2}", iGPUInfo, dGPUInfo, eGPUInfo);
            subKey.SetValue("gpusName", gpus);
            subKey.Close();
            subKey.Dispose();

            if (dGPU.Count <= 0)
            {
                if (iGPU == null)
                {
                    // Placeholders wrap an empty DeviceObject with Desc "none"; they are disabled,
                    // and the press methods skip Desc "none" as well.
                    GpuButton dGpubtn = new GpuButton(new GPU(new DeviceObject()) { Desc = "none", Type = "DGPU" });
                    dGpubtn.IsEnabled = false;
                    _gpuPanel.Children.Add(dGpubtn);
                }
                else
                {
                    GpuButton iGpubtn = new GpuButton(new GPU(new DeviceObject()) { Desc = iGPU.Desc, Type = "UMA" });
                    iGpubtn.IsEnabled = false;
                    _gpuPanel.Children.Add(iGpubtn);
                    // A hidden auto-switch panel is the signal HandleTB3DeviceIn and
                    // HandleGPUOnLoad read as "no discrete GPU": they then switch to the external
                    // GPU regardless of the saved setting.
                    sbAutoSwith.Visibility = System.Windows.Visibility.Hidden;
                }
            }
            else
            {
                for (var i = 0; i < gpuDevices.Count; i++)
                {
                    if (gpuDevices[i].Type == "DGPU")
                    {
                        GpuButton btn = new GpuButton(gpuDevices[i]);
                        // Only buttons wrapping real enumerated devices get the click handler;
                        // placeholders never raise a switch.
                        btn.Click += new RoutedEventHandler(Button1_Click);
                        _gpuPanel.Children.Add(btn);
                    }
                }
            }

            if (eGPU.Count == 0)
            {
                GpuButton btn = new GpuButton(new GPU(new DeviceObject()) { Desc = "none", Type = "EGPU" });
                btn.IsEnabled = false;
                _gpuPanel.Children.Add(btn);
            }
            else
            {
                for (var i = 0; i < gpuDevices.Count; i++)
                {
                    if (gpuDevices[i].Type == "EGPU")
                    {
                        GpuButton btn = new GpuButton(gpuDevices[i]);
                        btn.Click += new RoutedEventHandler(Button1_Click);
                        _gpuPanel.Children.Add(btn);
                    }
                }
            }


            // Matching is by Desc, so two adapters with the same description both light up when
            // either is selected.
            if (gpuSelected != null)
            {
                foreach (GpuButton btn in _gpuPanel.Children)
                {
                    if (btn.gpuInfo.Desc == gpuSelected.gpuInfo.Desc)
                    {
                        btn.Highlight();
                    }
                    else
                        btn.Unhighlight();
                }
            }

            // The first device whose State (the text before "@code") contains "DN_HAS_PROBLEM" is
            // reported; "0" is sent when none has a problem.
            var errGPU = gpuDevices.FirstOrDefault(x => x.State.Contains("DN_HAS_PROBLEM"));
            if (errGPU != null)
            {
                // The problem code travels as text in the sender argument; the analytics
                // dimensions 2 to 4 carry the three descriptions collected above.
                this.Dispatcher.BeginInvoke(GpuErrorNotify, new string[] { errGPU.ProblemCode.ToString(), null });
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SetCustomDimension(2, iGPUInfo);
                GAUtil.SetCustomDimension(3, dGPUInfo);
                GAUtil.SetCustomDimension(4, eGPUInfo);
                GAUtil.SendEvent("Error", "Occurred", "GeneralDeviceError", 1);
            }
            else
            {
                this.Dispatcher.BeginInvoke(GpuErrorNotify, new string[] { "0", null });
            }

            //Check if eGPU driver is not installed.

            if (eGPUInfo == "None")
            {
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SetCustomDimension(2, iGPUInfo);
                GAUtil.SetCustomDimension(3, dGPUInfo);
                GAUtil.SetCustomDimension(4, eGPUInfo);
                GAUtil.SendEvent("Error", "Occurred", "eGPUNotDetected", 1);
            }
            else if (eGPU[0].Desc.Contains("Microsoft"))
            {
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SetCustomDimension(2, iGPUInfo);
                GAUtil.SetCustomDimension(3, dGPUInfo);
                GAUtil.SetCustomDimension(4, eGPUInfo);
                GAUtil.SendEvent("Error", "Occurred", "eGPUDriverNotFound", 1);
            }

            if (dGPUInfo != "None")
            {
                // As with the eGPU branch, dGPUInfo other than "None" means dGPU has at least one
                // entry.
                if (dGPU[0].Desc.Contains("Microsoft"))
                {
                    GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                    GAUtil.SetCustomDimension(2, iGPUInfo);
                    GAUtil.SetCustomDimension(3, dGPUInfo);
                    GAUtil.SetCustomDimension(4, eGPUInfo);
                    GAUtil.SendEvent("Error", "Occurred", "dGPUDriverNotFound", 1);
                }
            }
        }
        

        /// <summary>
        /// When the owner has set SwitchEvent, it only receives the button's gpuName and does the
        /// switch itself; otherwise TriggerGPUSwitch runs here. The analytics label is chosen by
        /// the button's Type either way.
        /// </summary>
        private void Button1_Click(object sender, RoutedEventArgs e)
        {
            GpuButton btn = sender as GpuButton;
            
            if (SwitchEvent != null)
            {
                this.Dispatcher.BeginInvoke(SwitchEvent, new string[] { btn.gpuName, null });
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, string.Format("--- Send GPU {0} switch event ----\n", btn.gpuName));
            }
            else
                TriggerGPUSwitch(btn.gpuName);
            if (btn.gpuInfo.Type == "DGPU")
            {
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("GraphicsSwitcher", "GraphicsCardSelected", "MyPC", 1);
            }
            if (btn.gpuInfo.Type == "EGPU")
            {
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("GraphicsSwitcher", "GraphicsCardSelected", "VALVARAAccelerator", 1);
            }
        }

        /// <summary>
        /// Selects every enabled "DGPU" button with a real driver: each one queues a "dGPUOnly"
        /// write on a worker task and becomes gpuSelected, so with several the last one wins. If
        /// none qualifies, gpuSelected keeps its earlier value and the highlights are reconciled
        /// against it.
        /// </summary>
        public void EnableInternalGPUButtonOnly()
        {
            {
                foreach (GpuButton btn in _gpuPanel.Children)
                {
                    if (btn.IsEnabled && btn.gpuInfo.Type == "DGPU" && btn.gpuInfo.Desc != "none" && !btn.gpuInfo.Desc.ToUpper().Contains("MICROSOFT"))
                    {
                        LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- Auto Switch to dGPU ----\n");
                        // The file write runs off the UI thread; the highlight and the selection
                        // are updated at once, without waiting for the write.
                        Task.Factory.StartNew(() => EnabledDiscreteGPU());
                        btn.Highlight();
                        gpuSelected = btn;
                        GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                        GAUtil.SendEvent("GraphicsSwitcher", "GraphicsCardSelected", "MyPC", 1);
                    }
                }

                if (gpuSelected != null)
                {
                    foreach (GpuButton btn in _gpuPanel.Children)
                    {
                        if (btn.gpuInfo.Desc != gpuSelected.gpuInfo.Desc)
                        {
                            btn.Unhighlight();
                        }   
                    }
                }
            }
        }

        /// <summary>
        /// Same selection rule as EnableInternalGPUButtonOnly, but each qualifying button's own
        /// gpuName is written instead of "dGPUOnly".
        /// </summary>
        public void PressInternalGPUButton()
        {
            {

                foreach (GpuButton btn in _gpuPanel.Children)
                {
                    if (btn.IsEnabled && btn.gpuInfo.Type == "DGPU" && btn.gpuInfo.Desc != "none" && !btn.gpuInfo.Desc.ToUpper().Contains("MICROSOFT"))
                    {
                        LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- Auto Switch to dGPU ----\n");
                        // C# 5 and later give each foreach iteration its own btn variable, so
                        // every task captures its own button.
                        Task.Factory.StartNew(() => SwitchGPU(btn.gpuName));
                        btn.Highlight();
                        gpuSelected = btn;
                        GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                        GAUtil.SendEvent("GraphicsSwitcher", "GraphicsCardSelected", "MyPC", 1);
                    }
                }

                if (gpuSelected != null)
                {
                    foreach (GpuButton btnold in _gpuPanel.Children)
                    {
                        if (btnold.gpuInfo.Desc != gpuSelected.gpuInfo.Desc)
                        {
                            btnold.Unhighlight();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Selects enabled "EGPU" buttons with a real driver and writes the fixed token "eGPUAuto"
        /// rather than the button's name; the unhighlight pass then leaves only buttons whose Desc
        /// matches the selection lit.
        /// </summary>
        public void PressExternalGPUButton()
        {
            foreach (GpuButton btn in _gpuPanel.Children)
            {
                if (btn.IsEnabled && btn.gpuInfo.Type == "EGPU" && btn.gpuInfo.Desc != "none" && !btn.gpuInfo.Desc.ToUpper().Contains("MICROSOFT"))
                {
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- GUI, Auto Switch to eGPU ----\n");
                    Task.Factory.StartNew(() => SwitchGPU("eGPUAuto"));
                    btn.Highlight();
                    gpuSelected = btn;
                    GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                    GAUtil.SendEvent("GraphicsSwitcher", "GraphicsCardSelected", "VALVARAAccelerator", 1);
                }
            }
            if (gpuSelected != null)
            {
                foreach (GpuButton btn in _gpuPanel.Children)
                {
                    if (btn.gpuInfo.Desc != gpuSelected.gpuInfo.Desc)
                    {
                        btn.Unhighlight();
                    }
                }
            }
        }

        /// <summary>
        /// Switches to the button whose gpuName matches, provided it is neither a placeholder nor a
        /// "MICROSOFT" driver; every other button is unhighlighted. If no button matches, all end
        /// unhighlighted and gpuSelected keeps its old value.
        /// </summary>
        public void TriggerGPUSwitch(string gpuName)
        {
            foreach (GpuButton btn in _gpuPanel.Children)
            {
                if (btn.gpuName == gpuName)
                {
                    if (btn.gpuInfo.Desc != "none" && !btn.gpuInfo.Desc.ToUpper().Contains("MICROSOFT"))
                    {
                        Task.Factory.StartNew(() => SwitchGPU(gpuName));
                        btn.Highlight();
                        gpuSelected = btn;
                        LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, string.Format("--- Switch to gpu {0} ----\n", btn.gpuName));
                    }
                    else
                        btn.Unhighlight();
                }
                else
                {
                    btn.Unhighlight();
                }
            }
        }

        /// <summary>
        /// Same forwarding rule as Button1_Click, without the analytics event.
        /// </summary>
        private void Button1_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            GpuButton btn = sender as GpuButton;
            if (SwitchEvent != null)
            {
                this.Dispatcher.BeginInvoke(SwitchEvent, new string[] { btn.gpuName, null });
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, string.Format("--- Send GPU {0} switch event ----\n", btn.gpuName));
            }
            else
                TriggerGPUSwitch(btn.gpuName);
        }

        /// <summary>
        /// new StreamWriter(path) creates the file or truncates an existing one, and writes UTF-8
        /// without a byte-order mark.
        /// </summary>
        private void EnabledDiscreteGPU()
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "--- EnabledDiscreteGPU ----");
            using (StreamWriter outputFile = new StreamWriter(CLIENT2HOST_FILE))
            {
                outputFile.Write("dGPUOnly");
                outputFile.Close();
            }
        }

        /// <summary>
        /// Writes the token as given; callers pass a button's gpuName or "eGPUAuto".
        /// </summary>
        private void SwitchGPU(string gpuName)
        {
            using (StreamWriter outputFile = new StreamWriter(CLIENT2HOST_FILE))
            {
                outputFile.Write(gpuName);
                outputFile.Close();
            }
        }

        /// <summary>
        /// Compares the two saved versions as unsigned integers, so "1234" against "1200" shows the
        /// notice, while text that is not all digits throws FormatException. The calling thread
        /// blocks for 6 s while the balloon shows, then disposing the icon removes it.
        /// </summary>
        public static void CheckNewVerisonAvailable()
        {

            string softpaqLastversion = ConfigManager.SoftPaqLastVersion;
            string softpaqCurrentversion = ConfigManager.SoftPaqCurrentVersion;
            if (softpaqLastversion != string.Empty && softpaqCurrentversion != string.Empty)
            {
                var sp_LastVersion = Convert.ToUInt64( softpaqLastversion);
                var sp_CurrentVersion = Convert.ToUInt64(softpaqCurrentversion);
                if (sp_LastVersion > sp_CurrentVersion )
                {
                    System.Windows.Forms.NotifyIcon notifyIcon = new System.Windows.Forms.NotifyIcon();
                    notifyIcon.Visible = true;
                    notifyIcon.Icon = System.Drawing.SystemIcons.Information;
                    notifyIcon.BalloonTipTitle = "VALVARA by IXVEVO Acceletaor";
                    notifyIcon.BalloonTipText = string.Format("The new version SP{0} is available!!", softpaqLastversion);
                    notifyIcon.ShowBalloonTip(60000);
                    Thread.Sleep(6000);
                    notifyIcon.Dispose();
                }
            }
        }

        /// <summary>
        /// Runs when the removal burst settles: rebuilds the panel, selects the discrete GPU, then
        /// tells the owner with "out".
        /// </summary>
        private void HandleTB3DeviceOut(object sender, EventArgs e)
        {
            UpdateUI();
            EnableInternalGPUButtonOnly();
            if (TB3OutEvent != null)
            {
                this.Dispatcher.BeginInvoke(TB3OutEvent, new string[] { "out", null });
            }
        }

        /// <summary>
        /// Runs when the arrival burst settles. After logging what is missing, it rebuilds the
        /// panel and notifies the owner; it switches to the external GPU when there is no discrete
        /// GPU or auto-switch is "1", and with auto-switch off it selects nothing.
        /// </summary>
        private void HandleTB3DeviceIn(object sender, EventArgs e)
        {
            gpuDevices = GPU.EnumDevices();
            var EGPU = gpuDevices.Where(x => x.Type == "EGPU").FirstOrDefault();
            var iGPU = gpuDevices.FirstOrDefault(x => x.Type == "UMA");
            if (iGPU == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect iGPU in the system.");
            }
            else if(iGPU.State =="CM_PROB_DISABLED" )
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Warning, Detected iGPU is disabled");
            }

            var dGPU = gpuDevices.Where(x => x.Type == "DGPU").ToList();
            if (dGPU.Count == 0)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect dGPU in the system.");
            }

            UpdateUI();
            if (TB3InEvent != null)
            {
                this.Dispatcher.BeginInvoke(TB3InEvent, new string[] { "in", null });

            }
            if (sbAutoSwith.Visibility == Visibility.Hidden)
            {
                PressExternalGPUButton();

            }
            else if (ConfigManager.AutoSwitchSetting == "1")
            {
                PressExternalGPUButton();
            }
            if (ConfigManager.LaunchWhenConnectedSetting == "1")
            {
                // Both arguments are null, which notifyIcon1_DoubleClick ignores.
                this.Dispatcher.BeginInvoke(new EventHandler(notifyIcon1_DoubleClick), new object[2]);
            }

        }

        /// <summary>
        /// Same as HandleTB3DeviceIn but with an internal fallback: when auto-switch is off it
        /// presses the discrete button. Page_Loaded and OnPowerChange queue it only when the dock
        /// vendor is present.
        /// </summary>
        private void HandleGPUOnLoad(object sender, EventArgs e)
        {
            gpuDevices = GPU.EnumDevices();
            var EGPU = gpuDevices.Where(x => x.Type == "EGPU").FirstOrDefault();
            var iGPU = gpuDevices.FirstOrDefault(x => x.Type == "UMA");
            if (iGPU == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect iGPU in the system.");
            }
            else if (iGPU.State == "CM_PROB_DISABLED")
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Warning, Detected iGPU is disabled");
            }

            var dGPU = gpuDevices.Where(x => x.Type == "DGPU").ToList();
            if (dGPU.Count == 0)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't detect dGPU in the system.");
            }

            UpdateUI();
            if (TB3InEvent != null)
            {
                this.Dispatcher.BeginInvoke(TB3InEvent, new string[] { "in", null });

            }
            if (sbAutoSwith.Visibility == Visibility.Hidden)
            {
                PressExternalGPUButton();

            }
            else if (ConfigManager.AutoSwitchSetting == "1")
            {
                PressExternalGPUButton();
            }
            else
            {
                PressInternalGPUButton();
            }
            if (ConfigManager.LaunchWhenConnectedSetting == "1")
            {
                this.Dispatcher.BeginInvoke(new EventHandler(notifyIcon1_DoubleClick), new object[2]);
            }
        }

        /// <summary>
        /// The sender is the "in" or "out" string queued by TestHandleInEvent or
        /// TestHandleOutEvent; each one bumps its counter, and the first of a burst starts the
        /// drain timer.
        /// </summary>
        private void TestTB3EventHandler(object sender, EventArrivedEventArgs e)
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------------------TESTTB3EventHandler----------------------------------");
            var device = sender as string;
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, device.ToString());
            if (device == "in")
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "in");
                tb3DeviceInCount++;
                if (tb3DeviceInCount == 1)
                {
                    tb3DeviceInTimer.Start();
                }
                return;

            }
            if (device == "out")
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "out");
                tb3DeviceOutCount++;
                if (tb3DeviceOutCount == 1)
                {
                    tb3DeviceOutTimer.Start();
                }
                return;
            }
        }

        /// <summary>
        /// Every Thunderbolt WMI event counts as an arrival if a IXVEVO vendor is present and as a
        /// removal otherwise; unlike the test path, the timer starts only from the second event of
        /// a burst.
        /// </summary>
        private void TB3EventHandler(object sender, EventArrivedEventArgs e)
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------------------TB3EventHandler----------------------------------");
            var model = WMIManager.QueryTB3Model();
            // Only the exact vendor string counts; a null result sends this event down the removal
            // path.
            var vendor = WMIManager.QueryTB3Vendor().FirstOrDefault(x => x == "IXVEVO");

            if (vendor != null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, vendor.ToString());
                tb3DeviceInCount++;
                if (tb3DeviceInCount > 1)
                {
                    tb3DeviceInTimer.Start();
                }
            }
            if (vendor == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "null");
                tb3DeviceOutCount++;
                if (tb3DeviceOutCount > 1)
                {
                    tb3DeviceOutTimer.Start();
                }
            }
        }

        /// <summary>
        /// Each tick removes one queued arrival; the tick that finds zero stops the timer, clears
        /// the removal counter and queues HandleTB3DeviceIn.
        /// </summary>
        private void TB3DeviceInEventQueue(object sender, EventArgs e)
        {
            if (tb3DeviceInCount > 0)
            {
                tb3DeviceInCount--;
            }
            else
            {
                tb3DeviceInTimer.Stop();
                // If the removal timer is still running, zeroing its counter makes its next tick
                // fire HandleTB3DeviceOut.
                tb3DeviceOutCount = 0;
                // Blocks the dispatcher thread for one second before the arrival handler is
                // queued.
                Thread.Sleep(1000);
                this.Dispatcher.BeginInvoke(new EventHandler(HandleTB3DeviceIn), new string[2]);
            }
        }

        /// <summary>
        /// Removal counterpart of TB3DeviceInEventQueue, without the one-second wait; it zeroes the
        /// arrival counter.
        /// </summary>
        private void TB3DeviceOutEventQueue(object sender, EventArgs e)
        {
            if (tb3DeviceOutCount > 0)
            {
                tb3DeviceOutCount--;
            }
            else
            {
                tb3DeviceOutTimer.Stop();
                tb3DeviceInCount = 0;
                this.Dispatcher.BeginInvoke(new EventHandler(HandleTB3DeviceOut), new string[2]);
            }
        }
        private void backgroundWorker1_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {

        }

        /// <summary>
        /// Runs every sp*.exe in the CrucialUpdate folder under the base directory one after
        /// another, showing each path and waiting for each process to exit. A missing folder or a
        /// failed start is logged instead of thrown.
        /// </summary>
        private void backgroundWorker1_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            try
            {
                foreach (string fname in Directory.GetFiles(string.Format("{0}CrucialUpdate\\", AppDomain.CurrentDomain.BaseDirectory), "sp*.exe"))
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    MessageBox.Show(fname);
                    startInfo.FileName = fname;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                    startInfo.CreateNoWindow = true;
                    using (var process = Process.Start(startInfo))
                    {
                        process.WaitForExit();
                        var rc = process.ExitCode;
                    }
                }
            }
            catch (Exception exp)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, exp.ToString());
            }
        }

        /// <summary>
        /// Starts the installer at downloadedSoftpaq without waiting for it, then ends this process
        /// at once with exit code 0; if the file does not exist it only logs.
        /// </summary>
        private void backgroundWorker2_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            if (!File.Exists(downloadedSoftpaq))
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Can't find the downloaed softpaq");
                return;
            }

            ProcessStartInfo startInfo = new ProcessStartInfo();
            startInfo.FileName = downloadedSoftpaq;
            startInfo.WindowStyle = ProcessWindowStyle.Normal;
            startInfo.CreateNoWindow = true;
            using (var process = Process.Start(startInfo))
            {
            }

            Environment.Exit(0);
        }

        /// <summary>
        /// Handles both sliders by control Name. A changed value is saved as Value.ToString(), so
        /// 1.0 is stored as "1", matching the "1" checks in the TB3 handlers. The analytics event
        /// goes out only when the saved text changes.
        /// </summary>
        void OnOffChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            Slider MyControl = sender as Slider;
            if (MyControl.Name == "AutoSwitchSlider")
            {
                if (ConfigManager.AutoSwitchSetting != MyControl.Value.ToString())
                {
                    ConfigManager.AutoSwitchSetting = MyControl.Value.ToString();
                    {
                        string[] OnOff = { "OFF", "ON" };
                        GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                        GAUtil.SendEvent("GraphicsSwitcher", "Auto-SwitchGraphicsClicked", OnOff[Convert.ToInt32(ConfigManager.AutoSwitchSetting)], 1);
                    }
                }
            }
            if (MyControl.Name == "LaunchSlider")
            {
                if (ConfigManager.LaunchWhenConnectedSetting != MyControl.Value.ToString())
                {
                    ConfigManager.LaunchWhenConnectedSetting = MyControl.Value.ToString();
                    {
                        string[] OnOff = { "OFF", "ON" };
                        GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                        GAUtil.SendEvent("GraphicsSwitcher", "Auto-LaunchAppClicked", OnOff[Convert.ToInt32(ConfigManager.LaunchWhenConnectedSetting)], 1);
                    }
                }
            }

            // Only the exact values 0 and 1 restyle the thumb and toggle the Off/On labels; any
            // other value changes nothing visual.
            if (MyControl.Value == 0.0)
            {
                // FindResource returns the brush the resource lookup resolves, and the properties
                // are set on that object.
                myBrush = (LinearGradientBrush)MyControl.FindResource("ThumbBrush");
                myBrush.StartPoint = new Point(1, 0);
                myBrush.EndPoint = new Point(1, 0);
                myBrush.GradientStops[0].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");
                myBrush.GradientStops[1].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");
                myBrush.GradientStops[2].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");
                if (MyControl.Name == "AutoSwitchSlider")
                {
                    lblOff.IsEnabled = true;
                    lblOn.IsEnabled = false;
                }

                if (MyControl.Name == "LaunchSlider")
                {
                    lblLaunchOff.IsEnabled = true;
                    lblLaunchOn.IsEnabled = false;
                }
            }
            else if (MyControl.Value == 1)
            {
                myBrush = (LinearGradientBrush)MyControl.FindResource("ThumbBrush");
                myBrush.StartPoint = new Point(0, 0);
                myBrush.EndPoint = new Point(1, 1);
                myBrush.GradientStops[0].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");
                myBrush.GradientStops[1].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");
                myBrush.GradientStops[2].Color = (Color)ColorConverter.ConvertFromString("#eeeeee");

                if (MyControl.Name == "AutoSwitchSlider")
                {
                    lblOff.IsEnabled = false;
                    lblOn.IsEnabled = true;
                }
                if (MyControl.Name == "LaunchSlider")
                {
                    lblLaunchOff.IsEnabled = false;
                    lblLaunchOn.IsEnabled = true;
                }
            }
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show("Test");
        }

        #region WmiChangeEvent
        /// <summary>
        /// Subscribes to changes of the tb3in and tb3out values under HKEY_LOCAL_MACHINE\SOFTWARE;
        /// each change replays a burst of events into TestTB3EventHandler. A ManagementException
        /// from building or starting the watchers is written to the console and the page carries
        /// on.
        /// </summary>
        public void TESTWmiChangeEvent()
        {
            try
            {
                WqlEventQuery tb3Inquery = new WqlEventQuery(@"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                    @"AND KeyPath = 'SOFTWARE\\' AND ValueName='tb3in'");

                WqlEventQuery tb3Outquery = new WqlEventQuery(@"SELECT * FROM RegistryValueChangeEvent WHERE Hive = 'HKEY_LOCAL_MACHINE'" +
                     @"AND KeyPath = 'SOFTWARE\\' AND ValueName='tb3out'");

                inTestwatcher = new ManagementEventWatcher(tb3Inquery);
                outTestwatcher = new ManagementEventWatcher(tb3Outquery);

                Console.WriteLine("Waiting for an event...");
                // Register asynchronous event handler.

                inTestwatcher.EventArrived += new EventArrivedEventHandler(TestHandleInEvent);
                outTestwatcher.EventArrived += new EventArrivedEventHandler(TestHandleOutEvent);
                // Activate the subscription. (Start listening for events)
                inTestwatcher.Start();
                outTestwatcher.Start();
            }
            catch (ManagementException err)
            {
                Console.WriteLine("An error occurred: " + err.Message);
            }
        }

        /// <summary>
        /// The loop runs for i = 1 to 4, so one registry change queues four "in" events 10 ms
        /// apart; if all land before the first tick, the counter drains 4, 3, 2, 1, 0 and the
        /// handler fires on the fifth tick, about 2.5 s later.
        /// </summary>
        private void TestHandleInEvent(object sender, EventArrivedEventArgs e)
        {
            for (int i = 1; i < 5; i++)
            {
                this.Dispatcher.BeginInvoke(new EventArrivedEventHandler(TestTB3EventHandler), new string[] { "in", null });
                Thread.Sleep(10);


            }

        }

        /// <summary>
        /// The loop runs for i = 1 to 2, queuing two "out" events 10 ms apart.
        /// </summary>
        private void TestHandleOutEvent(object sender, EventArrivedEventArgs e)
        {
            for (int i = 1; i < 3; i++)
            {
                this.Dispatcher.BeginInvoke(new EventArrivedEventHandler(TestTB3EventHandler), new string[] { "out", null });
                Thread.Sleep(10);
            }
        }

        #endregion

        /// <summary>
        /// Only Resume is handled: it repeats the load-time dock check, either notifying the owner
        /// with "out" or queuing HandleGPUOnLoad. Suspend and the other modes are ignored.
        /// </summary>
        private void OnPowerChange(Object s, Microsoft.Win32.PowerModeChangedEventArgs e)
        {
            switch (e.Mode)
            {
                case Microsoft.Win32.PowerModes.Resume:
                    var vendor = WMIManager.QueryTB3Vendor().FirstOrDefault(x => x == "IXVEVO");
                    if (vendor == null)
                    {
                        if (TB3OutEvent != null)
                            this.Dispatcher.BeginInvoke(TB3OutEvent, new string[] { "out", null });
                    }
                    else
                    {
                        this.Dispatcher.BeginInvoke(new EventHandler(HandleGPUOnLoad), new string[2]);
                    }
                    break;
            }
        }

        /// <summary>
        /// Disposes the tray icon when the page unloads; the null check makes it a no-op if AppExit
        /// already did so.
        /// </summary>
        private void Optimize_Unloaded(object sender, RoutedEventArgs e)
        {
            if (notifyIcon1 != null)
            {
                notifyIcon1.Dispose();
                notifyIcon1 = null;
            }
        }

        /// <summary>
        /// Installer path that backgroundWorker2_RunWorkerCompleted checks for and launches.
        /// </summary>
        private string downloadedSoftpaq = "";
    }
}
