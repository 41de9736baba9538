/*
 * Hosts the dashboard window. It localizes the shell, shows a splash screen, loads plugin modules
 * from DLLs next to the entry assembly, and switches between their pages from two panels of module
 * buttons. When Manufacturer resolves to Manufacturers.HP, it checks the registry and the service
 * list for the update client. It then uses AppUpdates on three BackgroundWorkers to run or watch
 * an analysis, stores update counts under the Settings\Updates key, and turns the Update button
 * red when check_for_update_reg reports pending work. Window_Loaded attaches the worker handlers
 * and the ContentRendered hook runs start_app_init; Loaded fires first, so the workers are wired
 * before startup starts them. Static flags and registry values carry state between the UI thread
 * and the workers, GAUtil records views and events, and Logger appends each step to one log file.
 */
using System;
using System.ServiceProcess;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Reflection;
using System.IO;
using System.Threading;
using System.Windows.Input;
using DashboardInterface;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Text;
using GoogleAnalyticsUtility;
using HP.SupportAssistant;
using System.Diagnostics;
using System.Windows.Documents;
using System.Windows.Navigation;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Net.NetworkInformation;
using System.Management;
using System.Windows.Threading;
using System.Linq;
namespace Dashboard
{
    /// <summary>
    /// MainWindow.xaml 的互動邏輯
    /// </summary>
    public partial class MainWindow : Window
    {
        #region DLLImport
        /// <summary>
        /// Returns the user's UI language ID. start_app_init turns it into a culture name with
        /// CultureInfo.GetCultureInfo to pick the EULA text when the registry holds no Lang
        /// override.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();
        /// <summary>
        /// SetLastError = true makes the native error code available through
        /// Marshal.GetLastWin32Error after a failed call.
        /// </summary>
        [DllImport("SHCore.dll", SetLastError = true)]
        private static extern bool SetProcessDpiAwareness(PROCESS_DPI_AWARENESS awareness);
        [DllImport("SHCore.dll", SetLastError = true)]
        private static extern void GetProcessDpiAwareness(IntPtr hprocess, out PROCESS_DPI_AWARENESS awareness);
        /// <summary>
        /// These values match the native process DPI awareness levels: unaware, system-aware and
        /// per-monitor aware.
        /// </summary>
        private enum PROCESS_DPI_AWARENESS
        {
            Process_DPI_Unaware = 0,
            Process_System_DPI_Aware = 1,
            Process_Per_Monitor_DPI_Aware = 2
        }
        #endregion

        #region Members
        /// <summary>
        /// Created together with updateAPI, in start_app_init and in the service-monitor completion
        /// handler.
        /// </summary>
        HPSAMessage updateMSG = null;
        /// <summary>
        /// Stays null until the update client is installed and its service is running. Every method
        /// here that uses it tests for null first, so on other machines those paths do nothing.
        /// </summary>
        AppUpdates updateAPI = null;
        /// <summary>
        /// These counters are reset by the constructor and rebuilt by getHPSAUpdateCounts from
        /// Importance values 0, 1 and 3. They feed the logs and the Important, Recommended and
        /// Optional registry values.
        /// </summary>
        private static int iCriticalUpdateCount = 0;
        private static int iRecommendedUpdateCount = 0;
        private static int iOptionUpdateCount = 0;
        static TimeSpan tsLaunchTiming;
        /// <summary>
        /// Stamped in the constructor. SearchModuleDlls subtracts it from the current time to
        /// report the full launch duration.
        /// </summary>
        static DateTime dtLaunchTime = new DateTime();
        static bool bNetworkConnectionAvailable = false;
        const string FeedBackEmail = "feedback@support.example";
        static bool bHPSAMonitorLoop = false;

        /// <summary>
        /// Holds the UserControls of type MainControl taken from module DLLs, in load order. Each
        /// one is also a child of ModuleUIGrid.
        /// </summary>
        private List<UserControl> ModuleControlList = new List<UserControl>();
        /// <summary>
        /// Holds every module instance that passed isPlatformSupported, in load order.
        /// module_switch calls show and hide on these, Window_Closing calls uninitialize, and
        /// module_button_change_to_highlight reads their second logo.
        /// </summary>
        private List<IDashboardInterface> ListDashboardInterface = new List<IDashboardInterface>();
        public EventHandler switchEvent = null;
        private GAEventCommandParam param = new GAEventCommandParam();
        /// <summary>
        /// Starts an analysis if none is running, waits for it, then recounts updates. It is
        /// started from start_app_init or after the service comes up.
        /// </summary>
        private BackgroundWorker RunHPSAAnalyzebackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Waits for any analysis to start and then finish, then recounts. module_switch starts it
        /// on each switch while it is idle.
        /// </summary>
        private BackgroundWorker HPSAAnalyzeRunningMonitorbackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Blocks until the update service reports Running. Its completion handler then creates the
        /// update API and starts the analysis worker.
        /// </summary>
        private BackgroundWorker HPSAServiceStatusMonitorbackgroundWorker = new BackgroundWorker();
        /// <summary>
        /// Underscore-joined module names, for example "Home_Lighting_Update". SearchModuleDlls
        /// writes them to the AllAvailableModule and AllLoadedModule registry values and sends the
        /// loaded list as custom dimension 6.
        /// </summary>
        private string strAllAvailableModuleForGA = "";
        private string strAllLoadedModuleForGA = "";
        /// <summary>
        /// Starts at 0.7. Window_Loaded may lower it so the 1280-wide design fits the screen, and
        /// doScaling applies it through ScaleValue.
        /// </summary>
        private double scalingFactor = 0.7;
        /// <summary>
        /// The current welcome page, from 1 to 4. WelcomeStepBtn_Click moves it by one, and
        /// WelcomeState_MouseUp sets it directly.
        /// </summary>
        private int WelcomeStep = 1;
        #endregion

        #region TimerCallback Methods
        private void TimerHPSAAnalyzeMonitorCallback()
        {
        }

        #endregion

        #region Form Event Handler
        /// <summary>
        /// Prepares the shell in a fixed order. It localizes the fixed labels, records network
        /// state, builds the help link and resets stale GPU data. Heavy startup is deferred to
        /// start_app_init, which runs on ContentRendered after the first frame is drawn, so the
        /// splash grid is already on screen.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            // The launch timing reported later starts here, so it includes XAML loading, module
            // loading and the splash animations.
            dtLaunchTime = DateTime.Now;
            // These counters are static, so they are cleared here in case an earlier window in the
            // same process left values behind.
            iCriticalUpdateCount = 0;
            iRecommendedUpdateCount = 0;
            iOptionUpdateCount = 0;

            // DragMove only works while the left mouse button is down, which is why it is called
            // from MouseLeftButtonDown on the title bar grid.
            GridTitlebar.MouseLeftButtonDown += delegate { DragMove(); };

            // The localized dictionary must be merged before the lookups below. A missing key
            // makes the Resources indexer return null, and the ToString call would then throw.
            this.Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("VALVARA Accelerator"));
            label.Content = this.Resources["LangAppTitleString"].ToString();

            CriticalUpdateAvailablelabel1.Content = this.Resources["LangAppShellHPSACriticalUpdateAvailableTextString"].ToString();
            CriticalUpdateButton.Content = this.Resources["LangAppShellHPSACriticalUpdateUpdateButtonString"].ToString();
            HPSAUnavailablelabel1.Text = this.Resources["LangAppShellHPSAUnavailableTextString"].ToString();
            HPSADontRemindMecheckBox.Content = this.Resources["LangAppShellHPSAUnavailableRemindString"].ToString();
            HPSADownloadDismissbutton.Content = this.Resources["LangAppShellHPSAUnavailableDismissButtonString"].ToString();
            HPSADownloadDownloadbutton.Content = this.Resources["LangAppShellHPSAUnavailableDownloadButtonString"].ToString();
            HPSANotifyMessagelabel.Content = this.Resources["LangAppShellHPSAGuideTextString"].ToString();
            HPSAGotitbutton.Content = this.Resources["LangAppShellHPSAGotItButtonString"].ToString();

            //Step [2]: Handle the Inital Vanilla Dashboard Shell
            this.ContentRendered += delegate { start_app_init(); };

            // CreateSubKey opens the key or creates it, so the writes below also work on a first
            // run.
            RegistryKey myKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");

            #region Check NetworkChange
            // NetworkConnection is stored as DWORD 1 or 0 for the state at launch.
            // NetworkChange_NetworkAvailabilityChanged keeps it current afterward.
            if (System.Net.NetworkInformation.NetworkInterface.GetIsNetworkAvailable())
            {
                myKey_Settings.SetValue("NetworkConnection", 1, RegistryValueKind.DWord);
            }
            else
            {
                myKey_Settings.SetValue("NetworkConnection", 0, RegistryValueKind.DWord);
            }
            myKey_Settings.Close();
            // NetworkChange raises this event off the UI thread. The handler only writes the
            // registry, so it needs no dispatcher.
            System.Net.NetworkInformation.NetworkChange.NetworkAvailabilityChanged +=new NetworkAvailabilityChangedEventHandler(NetworkChange_NetworkAvailabilityChanged);

            #endregion
            
            // The splash grid stays visible until start_app_init fades the image out, either at
            // its end or on the critical-update path.
            HPSplashScreenGrid.Visibility = Visibility.Visible;

            // Page 1 of the welcome screen only offers Next. The welcome handlers toggle Back and
            // Confirm as the step changes.
            WelcomeBackBtn.Visibility = Visibility.Hidden;
            WelcomeConfirmBtn.Visibility = Visibility.Hidden;
            // This must come after the language dictionary is merged, because LinkToHPSupport
            // reads LangAppShellGSErrorHelpPage and the localized help text.
            LinkToHPSupport();
            Activated += MainWindow_Activated;

            // CreateSubKey guarantees a key object, so GetValue below never runs on a null key
            // even on a first launch.
            RegistryKey myKey_Switch = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\GPU Switcher");
            // Clears the GPU list left from a previous session, so GASendGraphicsSwitcherView
            // reports "None" until the switcher writes a fresh value.
            if (myKey_Switch.GetValue("gpusName") != null)
            {
                myKey_Switch.DeleteValue("gpusName");
            }
            myKey_Switch.Close();
            myKey_Switch.Dispose();
        }

        /// <summary>
        /// Rebuilds GpuHelpText as three inlines: the text before the marker, a hyperlink whose
        /// text is the localized help-page string, and the text after the marker. For example,
        /// "Open 00 for help" becomes "Open ", the link, then " for help".
        /// </summary>
        private void LinkToHPSupport()
        {
            Hyperlink hyperlink = null;
            Run runBeforeLink = null;
            Run runAfterLink = null;
            Run runLink = new Run(this.Resources["LangAppShellGSErrorHelpPage"].ToString());

            // Splits the help text at each "00" marker. The text before the first marker goes
            // before the link, and the text after it goes after the link. With no marker,
            // link_split has one element and runAfterLink stays null.
            string[] link_split = GpuHelpText.Text.Replace("00","|").Split('|');
            // The first piece always exists because Split returns at least one element, even for
            // an empty string.
            runBeforeLink = new Run(link_split[0]);
            if (link_split.Count() > 1)
                runAfterLink = new Run(link_split[1]);

            // A Hyperlink outside a navigation host does not open its NavigateUri by itself. The
            // RequestNavigate handler below does the opening.
            hyperlink = new Hyperlink(runLink)
            {
                NavigateUri = new Uri("http://support.example/go/accelerator-help")
            };

            hyperlink.RequestNavigate += hyperlink_RequestNavigate;

            // The inlines from XAML are cleared before rebuilding; otherwise the pieces would be
            // appended after the original text.
            GpuHelpText.Inlines.Clear();
            GpuHelpText.Inlines.Add(runBeforeLink);
            GpuHelpText.Inlines.Add(hyperlink);
            if (runAfterLink != null)
                GpuHelpText.Inlines.Add(runAfterLink);
        }

        /// <summary>
        /// Sets custom dimension 19 to the module name before sending the click event, then opens
        /// the help page in the shell's default handler for the URL.
        /// </summary>
        private void hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
        {
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("GraphicsSwitcher", "SupportPageURLClicked", "SupportPage", 0);
            Process.Start("http://support.example/go/accelerator-help");
        }

        private void MainWindow_Activated(object sender, EventArgs e)
        { }

        /// <summary>
        /// Mirrors the new availability into the same NetworkConnection value the constructor
        /// wrote, as DWORD 1 or 0.
        /// </summary>
        private void NetworkChange_NetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs e)
        {
            RegistryKey myKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            if (e.IsAvailable)
            {
                myKey_Settings.SetValue("NetworkConnection", 1, RegistryValueKind.DWord);
            }
            else
            {
                myKey_Settings.SetValue("NetworkConnection", 0, RegistryValueKind.DWord);
            }
            myKey_Settings.Close();
        }

        /// <summary>
        /// Reads the counts that getHPSAUpdateCounts stored and returns 1 when Important is above
        /// 0, else 2 when Recommended is above 0, else 0. Important wins. For example, Important 2
        /// and Recommended 5 return 1, and Important 0 with Recommended 3 returns 2. Optional is
        /// never read. A missing value counts as zero. A non-integer value makes the cast throw;
        /// the exception is logged and the method returns 0. Both early returns skip the end log
        /// line.
        /// </summary>
        private int check_for_update_reg()
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            int return_value = 0;//1=important update 2=recommended update
            try
            {
                RegistryKey myKey_settingupdate = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates");
                object obj_Important = myKey_settingupdate.GetValue("Important");
                if (obj_Important != null)
                {
                    // The cast works because getHPSAUpdateCounts stores these values from ints,
                    // which the registry holds as DWORDs.
                    if ((int)obj_Important > 0)
                    {
                        return_value = 1;
                        return return_value;
                    }
                }
                object obj_Recommended = myKey_settingupdate.GetValue("Recommended");
                if (obj_Recommended != null)
                {
                    if ((int)obj_Recommended > 0)
                    {
                        return_value = 2;
                        return return_value;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger(ex.Message);
            }

            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
            return return_value;
        }

        /// <summary>
        /// Setting HPSARemindMeChecked to 1 makes start_app_init skip the "client unavailable"
        /// prompt on later launches when the client is still missing.
        /// </summary>
        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            RegistryKey myKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            myKey_Settings.SetValue("HPSARemindMeChecked", 1);
            myKey_Settings.Close();
            myKey_Settings.Dispose();
            GAUtil.SendView("/InstallHPSAPopup");
            GAUtil.SetCustomDimension(19, "Update");
            GAUtil.SendEvent("HPSA", "DontReminderMeChecked", "/InstallHPSAClientPopup", 0);
        }

        /// <summary>
        /// Writing 0 restores the prompt. start_app_init shows it when the value is 0 or absent.
        /// </summary>
        private void CheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            RegistryKey myKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            myKey_Settings.SetValue("HPSARemindMeChecked", 0);
            myKey_Settings.Close();
            myKey_Settings.Dispose();
        }


        #endregion

        #region HPSAServiceStatusMonitor
        /// <summary>
        /// Set by checkHPSALastRunDate and read by start_app_init right after that call. It decides
        /// between starting a new analysis and reading the stored counts.
        /// </summary>
        private static bool bStartHPSAAnalysis = false;
        /// <summary>
        /// Written by the analysis worker thread while it polls IsAnalysisRunning.
        /// </summary>
        private static bool bAnalysisRunning = false;
        /// <summary>
        /// Sets bStartHPSAAnalysis from the number of days since the last analysis. More than 7
        /// days starts a new one. It works on DayOfYear values. For example, last run on day 100
        /// and today day 110 gives 10, so the flag is true. Today day 105 gives 5, so it is false.
        /// If updateAPI is null or the call throws, the flag keeps its previous value.
        /// </summary>
        private void checkHPSALastRunDate()
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));

            try
            {
                if (updateAPI != null)
                {
                    #region get lastruntime DateTime dt
                    Logger(string.Format("{0}:updateAPI.GetLastAnalysisDate()", MethodInfo.GetCurrentMethod().Name));
                    DateTime dt = updateAPI.GetLastAnalysisDate();
                    Logger(string.Format("{0}:updateAPI.GetLastAnalysisDate() dt.DayOfYear:{1} dt.Year:{2} dt.Day:{3}", MethodInfo.GetCurrentMethod().Name, dt.DayOfYear, dt.Year, dt.Day));
                    #endregion
                    #region get current date DateTime dtNow
                    DateTime dtNow = DateTime.Now;
                    Logger(string.Format("{0}:dtNow.DayOfYear:{1} dtNow.Year:{2}", MethodInfo.GetCurrentMethod().Name, dtNow.DayOfYear, dtNow.Year));
                    #endregion

                    #region Calculate diff Day of Year.
                    int iPreviousAnalysisDay = dtNow.DayOfYear - dt.DayOfYear;
                    Logger(string.Format("{0}:iPreviousAnalysisDay (dtNow.DayOfYear - dt.DayOfYear) :{1}", MethodInfo.GetCurrentMethod().Name, iPreviousAnalysisDay));

                    // Checked before any difference. A last analysis dated day 1 of any year
                    // always requests a new analysis, which the log line treats as "never run".
                    if (dt.DayOfYear == 1)
                    {
                        Logger(string.Format("{0}:dt.DayOfYear==1 (HPSA Never run Scanning before) :set bStartHPSAAnalysis=true iPreviousAnalysisDay:{1}", MethodInfo.GetCurrentMethod().Name, iPreviousAnalysisDay));
                        bStartHPSAAnalysis = true;
                    }
                    else if (iPreviousAnalysisDay < 0)
                    {
                        // A negative difference across a year boundary is rebuilt as days left in
                        // the old year plus days into the new one. For example, last run on day
                        // 360 and today day 5 give (365 - 360) + 5 = 10, so the flag is true. A
                        // negative difference within the same year leaves the flag unchanged.
                        if (dt.Year < dtNow.Year)
                        {
                            int iDayofYear = 365 - dt.DayOfYear;
                            iPreviousAnalysisDay = dtNow.DayOfYear + iDayofYear;
                            Logger(string.Format("{3}:dt.Year < dtNow.Year (365-{0})+{1}:{2}", dt.DayOfYear, dtNow.DayOfYear, iPreviousAnalysisDay, MethodInfo.GetCurrentMethod().Name));
                            // The same 7-day rule as below.
                            bStartHPSAAnalysis = iPreviousAnalysisDay > 7;
                        }
                    }
                    else
                    {
                        // Exactly 7 days is not enough; the difference must be 8 or more.
                        if (iPreviousAnalysisDay > 7)
                        {
                            bStartHPSAAnalysis = true;
                        }
                        else
                        {
                            bStartHPSAAnalysis = false;
                        }
                        Logger(string.Format("iPreviousAnalysisDay:{0} bStartHPSAAnalysis:{1}", iPreviousAnalysisDay, bStartHPSAAnalysis));
                    }
                    #endregion
                }
            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// this function get analysis status from hpsa by ui process call updatapi.IsAnalysisRunning()
        /// </summary>
        private bool checkHPSAAnalysisIsRunning()
        {
            // Returns false without asking the client when checkHPSAIsInstalled fails, when
            // updateAPI is null, or when the call throws. The monitor worker calls it every 5
            // seconds, and each call also reads the registry and writes the log.
            bool bStatusF = false;
            if (checkHPSAIsInstalled())
            {
                try
                {
                    if (updateAPI != null)
                    {
                        bStatusF = updateAPI.IsAnalysisRunning();
                        // Each query also stores its result in HPSAAnalysisState as 1 or 0, so the
                        // registry follows the last answer.
                        RegistryKey myKey_settingsupdate = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates");
                        if (bStatusF)
                        {
                            myKey_settingsupdate.SetValue("HPSAAnalysisState", 1);
                        }
                        else
                        {
                            myKey_settingsupdate.SetValue("HPSAAnalysisState", 0);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger(string.Format("{0}:Exception:{1}", MethodInfo.GetCurrentMethod().Name, ex.Message));
                }
            }
            return bStatusF;
        }

        /// <summary>
        /// Runs on the worker thread. It marks the analysis state, starts RunAnalysis only when
        /// nothing is running, and polls every 3 seconds until the client reports idle. It then
        /// rebuilds the counts, clears the state, and highlights Update when check_for_update_reg
        /// is nonzero. Exceptions outside the RunAnalysis call end DoWork and reach
        /// RunWorkerCompleted, which only logs.
        /// </summary>
        private void RunHPSAAnalyze_BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger(string.Format("{0} - thread start", MethodInfo.GetCurrentMethod().Name));
            if (updateAPI != null)
            {
                bAnalysisRunning = updateAPI.IsAnalysisRunning();
                RegistryKey myKey_settingupdate = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates");
                // The state goes to 1 before RunAnalysis, so any reader of HPSAAnalysisState sees
                // "running" while the request is still starting.
                myKey_settingupdate.SetValue("HPSAAnalysisState", 1);

                if (!bAnalysisRunning)
                {
                    try
                    {
                        // A failed RunAnalysis is only logged, so the wait loop and the recount
                        // below still run against whatever the client already has.
                        bool bValue = updateAPI.RunAnalysis(null, 1);
                        Logger(string.Format("{0}:Initiate updaetsAPI.RunAnalysis {1}", MethodInfo.GetCurrentMethod().Name, bValue));
                    }
                    catch (Exception exa)
                    {
                        Logger(string.Format("{0}:ex:{1}", MethodInfo.GetCurrentMethod().Name, exa.Message));
                    }
                }
                else
                {
                    Logger(string.Format("RunAnalysis is already running bAnalysisRunning:{0}", bAnalysisRunning));
                }
                #region Loop-Check Is hpsa Analysis Running Status
                // Re-queried after the start request, so the loop waits for the analysis that was
                // just launched. There is no timeout, and the worker stays busy for as long as the
                // client reports running.
                bAnalysisRunning = updateAPI.IsAnalysisRunning();
                while (bAnalysisRunning)
                {
                    Logger(string.Format("Wait for RunAnalysis complete bAnalysisRunning:{0}", bAnalysisRunning));
                    Thread.Sleep(3000);
                    bAnalysisRunning = updateAPI.IsAnalysisRunning();
                }
                Logger(string.Format("Complete RunAnalysis() bAnalysisRunning:{0}", bAnalysisRunning));
                #endregion
                // getHPSAUpdateCounts must finish before check_for_update_reg, because the latter
                // reads the registry values the former writes.
                getHPSAUpdateCounts();
                myKey_settingupdate.SetValue("HPSAAnalysisState", 0);
                int ret = check_for_update_reg();
                Logger(string.Format("{0}:iCriticalUpdateCount:{1} iRecommendedUpdateCount:{2} iOptionUpdateCount:{3}", MethodInfo.GetCurrentMethod().Name, iCriticalUpdateCount, iRecommendedUpdateCount, iOptionUpdateCount));
                if (ret != 0)
                {
                    Brush Color = Brushes.Red;
                    // Buttons belong to the UI thread, so the highlight is sent through
                    // Dispatcher.Invoke, which blocks this worker until the UI thread runs it. A
                    // null background and a red foreground change only the label colour.
                    Dispatcher.Invoke(new Action(() => module_button_change_to_highlight("Update", null, Color)));
                    GAUtil.SetCustomDimension(19, "Update");
                    GAUtil.SendEvent("Update", "Highlighted", "UpdateDetected", 0);
                }
            }
            Logger(string.Format("{0} - thread end", MethodInfo.GetCurrentMethod().Name));

        }

        /// <summary>
        /// Rebuilds the three static counters and the Important, Optional and Recommended registry
        /// values from the client's update list. It counts only entries whose trimmed, upper-cased
        /// PackageTitle contains "VALVARA ACCELERATOR". It returns 0 in every case. If the client
        /// is missing or not running, or if the list is null or empty, the counters and the
        /// registry keep their previous values.
        /// </summary>
        private int getHPSAUpdateCounts()
        {
            Logger(string.Format("{0}:deviceList.Count: - start", MethodInfo.GetCurrentMethod().Name));
            bool bInstalled = checkHPSAIsInstalled();
            bool bRunning = checkHPSAServiceIsRunning();
            // Both checks read the registry and the service list again on every call, so a service
            // that stopped since startup is caught here.
            if (!bInstalled || !bRunning) { return 0; }
            if (updateAPI != null)
            {
                List<HP.SupportAssistant.HPSADevice> deviceList;
                // The device list is only used for its count in the log.
                deviceList = updateAPI.GetDevicesList();
                Logger(string.Format("{0}:deviceList.Count:{1}", MethodInfo.GetCurrentMethod().Name, deviceList.Count));
                List<HP.SupportAssistant.HPSAUpdate> updatesList;
                updatesList = updateAPI.GetUpdatesList(null, null);
                Logger(string.Format("{0}:updatesList.Count:{1}", MethodInfo.GetCurrentMethod().Name, updatesList?.Count));

                if (updatesList != null)
                {
                    if (updatesList.Count == 0)
                    {
                        Logger(string.Format("{0}:All up-to-date", MethodInfo.GetCurrentMethod().Name));
                    }
                    else
                    {
                        // The first pass counts the matching entries so that UpdateIDlist can be
                        // sized. The second pass fills it, so both passes must use the same title
                        // test or the index would run past the array.
                        int iTemCnt = 0;
                        Logger(string.Format("{0}:updatesList.Count:{1}", MethodInfo.GetCurrentMethod().Name, updatesList.Count));
                        foreach (HPSAUpdate HPSAitem in updatesList)
                        {
                            bool iCompVal = HPSAitem.PackageTitle.Trim().ToUpper().Contains("VALVARA ACCELERATOR");
                            Logger(string.Format("{0}:HPSAitem.PackageTitle:{1}:iCompVal:{2}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageTitle, iCompVal));
                            if (iCompVal) iTemCnt++;
                        }
                        Logger(string.Format("{0}:Found VALVARA Accelerator iTemCnt:{1}", MethodInfo.GetCurrentMethod().Name, iTemCnt));
                        // Holds the UpdateId of each matching entry, in list order. For example,
                        // three matches of ten entries give a three-slot array.
                        string[] UpdateIDlist = new string[iTemCnt];
                        iTemCnt = 0;
                        // The reset happens here instead of at method entry, so the early exits
                        // above leave the last known counts in place.
                        iCriticalUpdateCount = iRecommendedUpdateCount = iOptionUpdateCount = 0;
                        foreach (HPSAUpdate HPSAitem in updatesList)
                        {
                            Logger(string.Format("{0}:HPSAitem.PackageTitle:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageTitle));
                            Logger(string.Format("{0}:HPSAitem.PackageDescription:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageDescription));
                            Logger(string.Format("{0}:HPSAitem.PackageVersion:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageVersion));
                            Logger(string.Format("{0}:HPSAitem.PackageSize:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageSize));
                            Logger(string.Format("{0}:HPSAitem.SoftwareId:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.SoftwareId));
                            Logger(string.Format("{0}:HPSAitem.Importance:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.Importance));
                            Logger(string.Format("{0}:HPSAitem.UpdateId:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.UpdateId));
                            Logger(string.Format("{0}:HPSAitem.InstallerCode:{1}", MethodInfo.GetCurrentMethod().Name, HPSAitem.InstallerCode));

                            bool iCompVal = HPSAitem.PackageTitle.Trim().ToUpper().Contains("VALVARA ACCELERATOR");
                            Logger(string.Format("{0}:HPSAitem.PackageTitle:{1}:iCompVal:{2}", MethodInfo.GetCurrentMethod().Name, HPSAitem.PackageTitle, iCompVal));
                            if (iCompVal)
                            {
                                UpdateIDlist[iTemCnt] = HPSAitem.UpdateId;

                                // Importance 0 counts as critical, 1 as recommended and 3 as
                                // optional. Any other value, such as 2, still takes an
                                // UpdateIDlist slot but adds to no counter.
                                if (HPSAitem.Importance == 0)// Critical
                                {
                                    // The counters are static; each count starts them from 0.
                                    iCriticalUpdateCount++;
                                }
                                else if (HPSAitem.Importance == 1)// Recommended
                                {
                                    iRecommendedUpdateCount++;
                                }
                                else if (HPSAitem.Importance == 3)// Option
                                {
                                    iOptionUpdateCount++;
                                }
                                iTemCnt++;
                            }
                        }
                        // These branches only log which combination was found; the counts are
                        // already final.
                        if (iCriticalUpdateCount == 0)
                        {
                            Logger(string.Format("{0}:No Critical Updates found", MethodInfo.GetCurrentMethod().Name));
                            if (iRecommendedUpdateCount > 0)
                            {
                                Logger(string.Format("{0}:Found Non Critical Updates", MethodInfo.GetCurrentMethod().Name));
                            }

                        }
                        else if (iCriticalUpdateCount > 0)
                        {
                            Logger(string.Format("{0}:Found critical updates", MethodInfo.GetCurrentMethod().Name));
                            if (iRecommendedUpdateCount > 0)
                            {
                                Logger(string.Format("{0}:Found Critical and Non-critical updates", MethodInfo.GetCurrentMethod().Name));
                            }
                        }
                        // The values are stored from ints, so they become DWORDs, which the casts
                        // in check_for_update_reg expect.
                        RegistryKey myKey_settingupdate = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates");
                        myKey_settingupdate.SetValue("Important", iCriticalUpdateCount);
                        myKey_settingupdate.SetValue("Optional", iOptionUpdateCount);
                        myKey_settingupdate.SetValue("Recommended", iRecommendedUpdateCount);
                    }
                }
                else
                {
                }
            }
            Logger(string.Format("{0}:deviceList.Count: - end", MethodInfo.GetCurrentMethod().Name));
            return 0;
        }
        #endregion

        #region Logger to EventTrace.Log -- Begin:
        /// <summary>
        /// Serializes Logger across the UI thread and the three workers, so their appends do not
        /// contend for the file.
        /// </summary>
        private static object locker = new object();
        /// <summary>
        /// The name is fixed once, when the type is initialized, from the local time, in the form
        /// "yyyy-MM-dd HH-mm-ss" plus a fixed suffix. So one process writes one file, and two
        /// launches in the same second share a file.
        /// </summary>
        private static string logName = string.Format("C:\\HP\\DATA\\OA\\" + System.DateTime.Now.Year.ToString("D4") + "-" + System.DateTime.Now.Month.ToString("D2") + "-" + System.DateTime.Now.Day.ToString("D2") + " " + System.DateTime.Now.Hour.ToString("D2") + "-" + System.DateTime.Now.Minute.ToString("D2") + "-" + System.DateTime.Now.Second.ToString("D2") + "_HPOMEN.log");

        /// <summary>
        /// Each call opens the file for append, writes one line "time:text" and closes it again, so
        /// nothing is buffered between calls. FileShare.Read lets other readers open the log
        /// meanwhile. Failures such as a missing folder go to Debug output only, so logging never
        /// throws to the caller.
        /// </summary>
        private static void Logger(string lines)
        {
            try
            {
                string msg = string.Format("{0}:{1}", DateTime.Now, lines);
                lock (locker)
                {
                    // FileMode.Append creates the file if needed but not its folder; a missing
                    // folder ends in the catch below.
                    using (var stream = new FileStream(logName, FileMode.Append, FileAccess.Write, FileShare.Read))
                    using (var textWriter = new StreamWriter(stream))
                    {
                        textWriter.WriteLine(msg);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine(string.Format("{0}:Exception:{1}", MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
        }
        #endregion

        #region Check HPSA Installed.
        /// <summary>
        /// Treats the client as installed only when its key exists and has a Version value. A key
        /// without Version returns false.
        /// </summary>
        private bool checkHPSAIsInstalled()
        {
            Logger(string.Format("{0} start", MethodInfo.GetCurrentMethod().Name));
            bool retF = false;
            // The 32-bit view means a 64-bit system reads the redirected 32-bit software branch,
            // where a 32-bit installer writes.
            using (RegistryKey key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                RegistryKey subkey = key.OpenSubKey(@"SOFTWARE\MellaDor\HPActiveSupport");
                if (subkey != null)
                {
                    if (subkey.GetValue("Version") == null)
                    {
                        retF = false;
                    }
                    else
                    {
                        retF = true;
                    }
                    subkey.Close();
                }
            }
            Logger(string.Format("{0} end return:{1}", MethodInfo.GetCurrentMethod().Name, retF));
            return retF;
        }
        #endregion

        #region Check HPSumpportAssistant Service is running
        /// <summary>
        /// Returns true only when a service with exactly this name, compared case-sensitively, is
        /// in Running status. Any exception while listing or querying services returns false.
        /// </summary>
        private bool checkHPSAServiceIsRunning()
        {
            Logger(string.Format("{0} start", MethodInfo.GetCurrentMethod().Name));
            bool retF = false;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                for (int i = 0; i < services.Length; i++)
                {
                    // A second controller is opened by name for the status query. The loop only
                    // confirms the name exists and keeps scanning after a match.
                    if (services[i].ServiceName == "HPSupportSolutionsFrameworkService")
                    {
                        ServiceController service = new ServiceController("HPSupportSolutionsFrameworkService");
                        if (service.Status == ServiceControllerStatus.Running)
                        {
                            retF = true;
                        }
                    }
                }
            }catch(Exception ex){ Logger(string.Format("{0} Catch Exception:{1}", MethodInfo.GetCurrentMethod().Name, ex.Message)); }
            Logger(string.Format("{0} end return:{1}", MethodInfo.GetCurrentMethod().Name, retF));
            return retF;
        }
        #endregion

        #region start_app_init()

        /// <summary>
        /// Runs on the UI thread from ContentRendered, and again from button_Click. The steps in
        /// order: fade in the splash, handle the update client (only on Manufacturers.HP without
        /// the bypass file), load modules, open GraphicsSwitcher, mark Update, fade out the splash,
        /// then show the welcome screen and the EULA if needed. The critical-update path returns
        /// early, skipping everything after the client block.
        /// </summary>
        private void start_app_init()
        {
            Logger(string.Format("{0} start", MethodInfo.GetCurrentMethod().Name));
            int iNeedUpdate = 0;
            // fade_in_splashscreen sets the flag itself. WaitForAnimationCompletion(0) then pumps
            // the dispatcher with no time limit until the fade-in Completed handler clears the
            // flag.
            bWaitforSplashScreen = true;
            fade_in_splashscreen();
            WaitForAnimationCompletion(0);
            // No animation clears the flag this time, so the wait pumps the dispatcher for about
            // one second and holds the splash on screen.
            bWaitforSplashScreen = true;
            WaitForAnimationCompletion(1);

            #region For HPSA Internal Update Cancellation
            bool bIsHPSAInst = false;
            bool bRuningHPSA = false;
            // If this file exists, the whole update-client block is skipped, and bIsHPSAInst stays
            // false for the highlight check further down.
            bool bFlgExist = File.Exists("c:\\updaterbypass.flg");
            // The first read of Manufacturer queries WMI; later reads use the cached value.
            if ((Manufacturer == Manufacturers.HP) && (!bFlgExist))
            {

                bIsHPSAInst = checkHPSAIsInstalled();
                bRuningHPSA = checkHPSAServiceIsRunning();
                if (bIsHPSAInst)
                {
                    if (bRuningHPSA)
                    {
                        #region Launch Dashboard Version Updater file to udpate.
                        try
                        {
                            // A constructor failure is shown in a message box and startup
                            // continues with updateAPI still null, so every later call that needs
                            // it does nothing.
                            updateAPI = new AppUpdates();
                            updateMSG = new HPSAMessage();
                        }
                        catch (Exception exa)
                        {
                            MessageBox.Show(exa.Message);
                        }

                        // Sets bStartHPSAAnalysis, which the next line reads. With updateAPI null
                        // the flag keeps its old value.
                        checkHPSALastRunDate();
                        if (bStartHPSAAnalysis)
                        {
                            Logger(string.Format("{0} Start BackgroundWorker.RunWorkerAsync", MethodInfo.GetCurrentMethod().Name));
                            int iLoopCount = 123;
                            // The analysis runs on the worker thread and startup continues without
                            // waiting. That worker highlights Update itself when it finishes.
                            RunHPSAAnalyzebackgroundWorker.RunWorkerAsync(iLoopCount);
                        }
                        else
                        {
                            Logger(string.Format("{0}:call getHPSAUpdateCounts()", MethodInfo.GetCurrentMethod().Name));
                            // With a recent analysis the stored results are read synchronously, so
                            // the critical-update check below sees current counts.
                            getHPSAUpdateCounts();

                            // Only 1 (critical updates present) can block startup; 2 falls through
                            // to the normal highlight later.
                            iNeedUpdate = check_for_update_reg();
                            if (iNeedUpdate == 1)
                            {
                                // The blocking prompt shows when LastHPSAAnalysisResultFail is
                                // missing or 0. Any other integer skips it and startup continues
                                // normally.
                                object objLastHPSAAnalysisResultFail = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates").GetValue("LastHPSAAnalysisResultFail");
                                bool bOverdueCanary = false;
                                if (objLastHPSAAnalysisResultFail == null)
                                {
                                    bOverdueCanary = true;
                                }
                                else if ((int)objLastHPSAAnalysisResultFail == 0)
                                {
                                    bOverdueCanary = true;
                                }
                                if (bOverdueCanary)
                                {
                                    Logger(string.Format("{0}:iCriticalUpdateCount:{1} iRecommendedUpdateCount:{2} iOptionUpdateCount:{3}", MethodInfo.GetCurrentMethod().Name, iCriticalUpdateCount, iRecommendedUpdateCount, iOptionUpdateCount));
                                    Logger(string.Format("{0}:Found critical updates", MethodInfo.GetCurrentMethod().Name));
                                    // The critical-update cover grid replaces normal startup. The
                                    // splash fades out with the same two waits used at the end of
                                    // this method.
                                    HPSACriticalUpdateAvailableBlackCoverGrid.Visibility = Visibility.Visible;
                                    fade_out_splashscreen();
                                    bWaitforSplashScreen = true;
                                    WaitForAnimationCompletion(0);
                                    bWaitforSplashScreen = true;
                                    WaitForAnimationCompletion(1);
                                    HPSplashScreenGrid.Visibility = Visibility.Hidden;
                                    // Returning here means no modules are loaded, no module page
                                    // is shown, and neither the welcome screen nor the EULA check
                                    // runs in this session.
                                    return;

                                }
                            }
                            Logger(string.Format("{0}:iCriticalUpdateCount:{1} iRecommendedUpdateCount:{2} iOptionUpdateCount:{3}", MethodInfo.GetCurrentMethod().Name, iCriticalUpdateCount, iRecommendedUpdateCount, iOptionUpdateCount));
                        }
                        #endregion
                    }
                    else
                    {
                        // The service is installed but not running. The monitor worker waits for
                        // it, and its completion handler creates updateAPI and starts the
                        // analysis.
                        HPSAServiceStatusMonitorbackgroundWorker.RunWorkerAsync();
                    }
                }
                else
                {
                    // The client is not installed. The unavailable prompt shows when
                    // HPSARemindMeChecked is 0 or absent; any nonzero value suppresses it.
                    RegistryKey myKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
                    object objR_RemindST = myKey_Settings.GetValue("HPSARemindMeChecked");
                    if (objR_RemindST != null)
                    {
                        if ((int)objR_RemindST == 0)
                        {
                            HPSAUnavailableBlackCoverGrid.Visibility = Visibility.Visible;
                        }
                    }
                    else
                    {
                        HPSAUnavailableBlackCoverGrid.Visibility = Visibility.Visible;
                    }
                    myKey_Settings.Close();
                    myKey_Settings.Dispose();
                }
            }
            #endregion

            #region SearchDLL in Modules.
            // Buttons and pages must exist before module_switch, which finds both by name.
            SearchModuleDlls();
            #endregion

            #region Module Switchign to Graphic
            // GraphicsSwitcher is the page shown first. This call also starts the analysis-monitor
            // worker.
            module_switch("GraphicsSwitcher");
            #endregion

            #region Highlight update module 2.3.4.0 //update on 2010/02/04
            if ((Manufacturer == Manufacturers.HP))
            {
                // The service is checked again because it may have started while modules loaded.
                // bIsHPSAInst comes from the block above, so the bypass file or another
                // manufacturer leaves it false and skips the highlight.
                bRuningHPSA = checkHPSAServiceIsRunning();
                if ((bIsHPSAInst == true) & (bRuningHPSA == true))
                {
                    iNeedUpdate = check_for_update_reg();
                    // Both 1 and 2 turn the Update label red; only the critical path above blocks
                    // startup.
                    if ((iNeedUpdate == 2) || (iNeedUpdate == 1))
                    {
                        Brush Color = Brushes.Red;
                        module_button_change_to_highlight("Update", null, Color);
                        GAUtil.SetCustomDimension(19, "Update");
                        GAUtil.SendEvent("Update", "Highlighted", "UpdateDetected", 0);
                    }
                }
            }
            #endregion

            #region remove HPSplashScreen
            // Same pattern as the fade-in: wait for the 300 ms fade to complete, then pump for
            // about one more second before hiding the splash grid.
            fade_out_splashscreen();
            bWaitforSplashScreen = true;
            WaitForAnimationCompletion(0);
            bWaitforSplashScreen = true;
            WaitForAnimationCompletion(1);
            HPSplashScreenGrid.Visibility = Visibility.Hidden;
            #endregion

            #region showWelcomeScreenGrid
            RegistryKey tmrmyKey_Settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            // GetValue's default of 0 covers a first run. WelcomeConfirmBtn_Click writes 1, and
            // after that the welcome screen no longer appears.
            if ((int)tmrmyKey_Settings.GetValue("WelcomeScreenChecked", 0) == 0)
            {
                WelcomeScreenGrid.Visibility = Visibility.Visible;

                GAUtil.SendView("/Welcome_1");
            }
            #endregion

            #region ShowEULAGrid
            RegistryKey eula_RegisKey = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            // The EULA grid appears only when the stored value equals 9999 exactly. With the
            // default 0, or the 1 that EULAContinueButton_Click writes, it stays hidden.
            if ((int)eula_RegisKey.GetValue("EULAAgreeChecked", 0) == 9999)
            {
                #region Check if EULA agree then show this page.
                // A Lang value in the registry overrides the UI language. The name is upper-cased
                // so the comparisons below ignore case, for example "de-DE" becomes "DE-DE".
                string strCultureName = System.Globalization.CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name;
                object objR_Lang = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings").GetValue("Lang");
                if (objR_Lang != null)
                {
                    strCultureName = objR_Lang.ToString();
                }
                strCultureName = strCultureName.ToUpper();
                // These aliases fold regional variants into a culture with its own text: Hong Kong
                // Chinese uses ZH-TW, the Basque, Catalan and Galician Spain cultures use ES-ES,
                // and the Serbian variants use SR-LATN-CS.
                if (strCultureName == "ZH-HK")
                {
                    strCultureName = "ZH-TW";
                }
                else if (strCultureName == "EU-ES" || strCultureName == "CA-ES" || strCultureName == "GL-ES")
                {
                    strCultureName = "ES-ES";
                }
                else if (strCultureName == "SR-SP-CYRL" || strCultureName == "SR-SP-LATN" || strCultureName == "SR-CYRL-RS" || strCultureName == "SR-LATN-RS" || strCultureName == "SR-CYRL-BA")
                {
                    strCultureName = "SR-LATN-CS";
                }

                try
                {
                    MemoryStream stream = null;
                    Logger("culture:" + strCultureName);
                    // Each supported culture maps to its embedded RTF string, and any unlisted
                    // culture falls back to the en-US text. Encoding.Default turns the string into
                    // bytes for the RichTextBox loader.
                    if (strCultureName == "AR-SA")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_ar_SA));
                    }
                    else if (strCultureName == "CS-CZ")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_cs_CZ));
                    }
                    else if (strCultureName == "DA-DK")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_da_DK));
                    }
                    else if (strCultureName == "DE-DE")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_de_DE));
                    }
                    else if (strCultureName == "EL-GR")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_el_GR));
                    }
                    else if (strCultureName == "EN-US")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_en_US));
                    }
                    else if (strCultureName == "ES-ES")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_es_ES));
                    }
                    else if (strCultureName == "FI-FI")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_fi_FI));
                    }
                    else if (strCultureName == "FR-FR")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_fr_FR));
                    }
                    else if (strCultureName == "HR-HR")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_hr_HR));
                    }
                    else if (strCultureName == "IT-IT")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_it_IT));
                    }
                    else if (strCultureName == "JA-JP")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_ja_JP));
                    }
                    else if (strCultureName == "KO-KR")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_ko_KR));
                    }
                    else if (strCultureName == "LT-LT")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_lt_LT));
                    }
                    else if (strCultureName == "LV-LV")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_lv_LV_));
                    }
                    else if (strCultureName == "NB-NO")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_nb_NO));
                    }
                    else if (strCultureName == "NL-NL")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_nl_NL));
                    }
                    else if (strCultureName == "PL-PL")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_pl_PL));
                    }
                    else if (strCultureName == "PT-PT")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_pt_PT));
                    }
                    else if (strCultureName == "RU-RU")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_ru_RU));
                    }
                    else if (strCultureName == "SK-SK")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_sk_SK));
                    }
                    else if (strCultureName == "SL-SI")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_sl_SI));
                    }
                    else if (strCultureName == "SR-LATN-CS")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_sr_Latn_CS));
                    }
                    else if (strCultureName == "SV-SE")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_sv_SE));
                    }
                    else if (strCultureName == "ZH-CN")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_zh_CN));
                    }
                    else if (strCultureName == "ZH-TW")
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_zh_TW));
                    }
                    else
                    {
                        stream = new MemoryStream(Encoding.Default.GetBytes(Dashboard.Properties.Resources.VALVARA_Ally_disclaimer_en_US));
                    }
                    // Loading into Selection replaces the current selection, which for a fresh box
                    // inserts the text at the caret.
                    richTextBoxEULA.Selection.Load(stream, DataFormats.Rtf);
                }
                catch (Exception ex)
                {
                    Logger(ex.Message);
                }
                #endregion
                // The grid is shown even when loading failed, because the catch above only logs.
                UniversalEULAMessageGrid.Visibility = Visibility.Visible;
            }
            eula_RegisKey.Close();
            eula_RegisKey.Dispose();
            #endregion

            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Scans only the top level of the entry assembly's folder for *.dll files. In each one it
        /// uses the first type that implements IDashboardInterface (matched case-insensitively by
        /// name). It adds a button, a page if the type is a MainControl UserControl, and a list
        /// entry, then calls initialize. The break statements limit each DLL to at most one module.
        /// A DLL that fails to load or to list its types is logged and skipped.
        /// </summary>
        private void SearchModuleDlls()
        {
            #region Get UI DLL in program folder:
            Logger(string.Format("{0} Get UI DLL in program folder:", MethodInfo.GetCurrentMethod().Name));
            string path = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetEntryAssembly().Location);
            String[] folders = Directory.GetDirectories(path);
            try
            {
                //load all of AssemblyClass DLL
                foreach (string file in Directory.GetFiles(path, "*.dll", SearchOption.TopDirectoryOnly))
                {
                    this.UpdateLayout();
                    try
                    {
                        Logger(string.Format("{0} Load Assembly:{1}", MethodInfo.GetCurrentMethod().Name, file));
                        // GetTypes throws when any type in the assembly cannot load, and a native
                        // DLL fails in LoadFrom. Either way the per-file catch skips the whole
                        // DLL.
                        Type[] types = System.Reflection.Assembly.LoadFrom(file).GetTypes();

                        bool bFoundDashboardInterface = false;
                        foreach (Type type in types)
                        {
                            this.UpdateLayout();
                            // Find the types of all interfaces it implements
                            if (type.GetInterface("IDashboardInterface", true) != null)
                            {
                                Logger(string.Format("{0} Found IDashboardInterface in {1}", MethodInfo.GetCurrentMethod().Name, file));
                                bFoundDashboardInterface = true;
                                IDashboardInterface refDLLInstance;
                                // CreateInstance with no arguments calls the parameterless
                                // constructor. The NonPublic flag allows a non-public one too.
                                refDLLInstance = (IDashboardInterface)type.InvokeMember(
                                    null, BindingFlags.DeclaredOnly |
                                    BindingFlags.Public | BindingFlags.NonPublic |
                                    BindingFlags.Instance | BindingFlags.CreateInstance,
                                    null, null, null);

                                #region Every Module need to self check Varify platform
                                // This break leaves the type loop only, so an unsupported module
                                // adds nothing from this DLL and scanning moves to the next file.
                                if (refDLLInstance.isPlatformSupported() == false)
                                {
                                    break;
                                }
                                #endregion

                                #region Get IDashboardEvent Interface Event.
                                if (type.GetInterface("IDashboardEvent", true) != null)
                                {
                                    Logger(string.Format("{0} Found IDashboardEvent in {1}", MethodInfo.GetCurrentMethod().Name, file));
                                    IDashboardEvent refDLLInstanceEvent;
                                    // This is a second, separate instance of the same type. The
                                    // event handler is set on it and not on refDLLInstance, and it
                                    // is not stored in any list.
                                    refDLLInstanceEvent = (IDashboardEvent)type.InvokeMember(
                                        null, BindingFlags.DeclaredOnly |
                                        BindingFlags.Public | BindingFlags.NonPublic |
                                        BindingFlags.Instance | BindingFlags.CreateInstance,
                                        null, null, null);

                                    // Modules signal the shell through this handler by passing a
                                    // string as the sender; see GpuModuleNotification.
                                    refDLLInstanceEvent.theEvent = new EventHandler(GpuModuleNotification);

                                }
                                #endregion

                                #region Adding Module to StackPanel
                                ModuleButtonControl newModuleButton = new ModuleButtonControl();
                                // Spaces become underscores because a WPF Name must be a valid
                                // identifier, for example "Over Clock" becomes "Over_Clock".
                                // Buttons, pages and module_switch all compare against this form.
                                string strModuleName = refDLLInstance.moduleName.Replace(" ", "_");
                                if (strAllAvailableModuleForGA.Length > 0)
                                {
                                    strAllAvailableModuleForGA += "_";
                                }
                                strAllAvailableModuleForGA += strModuleName;
                                newModuleButton.Name = strModuleName;
                                newModuleButton.button1.Name = strModuleName;
                                // Known names get a localized label; any other module keeps the
                                // button's default label text.
                                if (strModuleName == "Home")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellHomeModuleButtonString"].ToString();
                                }
                                else if (strModuleName == "Lighting")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellLighingModuleButtonString"].ToString();
                                }
                                else if (strModuleName == "Over_Clock")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellOverClockingButtonString"].ToString();
                                }
                                else if (strModuleName == "NetworkBooster")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellNetworkButtonString"].ToString();
                                }
                                else if (strModuleName == "Help")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellHelpButtonString"].ToString();
                                }
                                else if (strModuleName == "Update")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellUpdateButtonString"].ToString();
                                }
                                else if (strModuleName == "Keyboard")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellKeyboardButtonString"].ToString();
                                }
                                else if (strModuleName == "GraphicsSwitcher")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellGSModuleName"].ToString();
                                }
                                else if (strModuleName == "FAQs")
                                {
                                    newModuleButton.module_label.Content = this.Resources["LangAppShellFAQsModuleButtonString"].ToString();
                                }
                                // A null logo leaves the button's default image in place.
                                BitmapImage Image = refDLLInstance.getModuleLogoImage();
                                if (Image != null)
                                {
                                    newModuleButton.module_image.Source = Image;
                                }
                                newModuleButton.button1.Click += new RoutedEventHandler(module_button_Click);

                                newModuleButton.Width = 256;
                                newModuleButton.Height = 65;
                                #region Adding Buttons to Modules
                                // Placement uses the raw moduleName. Help and FeedBack are
                                // appended to the bottom panel, FAQs goes to the front, Update
                                // goes to index 1, and every other module goes to the top panel in
                                // file order.
                                if (refDLLInstance.moduleName == "Help")
                                {
                                    StaticBottomStackPanel1.Children.Add(newModuleButton);
                                }
                                else if (refDLLInstance.moduleName == "Update")
                                {
                                    // Insert at index 1 needs at least one button already in the
                                    // bottom panel. On an empty panel it throws, and the per-file
                                    // catch drops this module.
                                    StaticBottomStackPanel1.Children.Insert(1, newModuleButton);
                                }
                                else if (refDLLInstance.moduleName.Equals("FeedBack"))
                                {
                                    StaticBottomStackPanel1.Children.Add(newModuleButton);
                                }
                                else if (refDLLInstance.moduleName == "FAQs")
                                {
                                    StaticBottomStackPanel1.Children.Insert(0, newModuleButton);
                                }
                                else
                                {
                                    ModuleButtonStackPanel1.Children.Add(newModuleButton);
                                }
                                #endregion

                                #endregion

                                this.UpdateLayout();
                                //Adding UI User Control==>MainControl //新增:使用者控制項==>主要控制項。
                                if (typeof(UserControl).IsAssignableFrom(type) && type.Name == "MainControl")
                                {
                                    // The module instance itself is the page; there is no separate
                                    // control object. It starts hidden and shares its Name with
                                    // the button, so module_switch can pair the two.
                                    UserControl refDLLInstanceControl = (UserControl)refDLLInstance;
                                    ModuleControlList.Add(refDLLInstanceControl);
                                    refDLLInstanceControl.Name = refDLLInstance.moduleName.Replace(" ", "_");
                                    refDLLInstanceControl.Visibility = Visibility.Hidden;
                                    ModuleUIGrid.Children.Add(refDLLInstanceControl);
                                    if (strAllLoadedModuleForGA.Length > 0)
                                    {
                                        strAllLoadedModuleForGA += "_";
                                    }
                                    strAllLoadedModuleForGA += refDLLInstanceControl.Name;
                                }
                                // Every supported module is listed, with or without a page, so
                                // show, hide and uninitialize reach all of them.
                                ListDashboardInterface.Add(refDLLInstance);

                                #region Initialize module
                                Logger(string.Format("{0} Call UI DLL module initialize {1}", MethodInfo.GetCurrentMethod().Name, file));
                                // initialize runs after the button and page are in the visual
                                // tree.
                                refDLLInstance.initialize();
                                #endregion
                                break;

                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Logger(string.Format("{0}:catch Exception {1}",
                            MethodInfo.GetCurrentMethod().Name, ex.Message));
                    }
                }

                //2. Sent to GA
                RegistryKey regKey_programGASetting = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
                // Window_Loaded runs SendSessionOnceGA before start_app_init, so the values it
                // reads there come from the previous launch.
                regKey_programGASetting.SetValue("AllAvailableModule", strAllAvailableModuleForGA);
                regKey_programGASetting.SetValue("AllLoadedModule", strAllLoadedModuleForGA);
                regKey_programGASetting.Close();
                regKey_programGASetting.Dispose();
            }

            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }

            TimeSpan delta = DateTime.Now - dtLaunchTime;
            // The label is the whole launch time in milliseconds, for example "2345" for 2.345 s.
            GAUtil.SendTiming(delta, "Launch", "FullStart", ((long)delta.TotalMilliseconds).ToString());
            // Dimension 6 is set again here with this launch's list, overriding the value
            // SendSessionOnceGA read from the registry.
            GAUtil.SetCustomDimension(6, strAllLoadedModuleForGA);
            GAUtil.SendEvent("Launch", "ModuleLoaded", "BackendProcess", 1);

            #region Move FeedBack button to the bottom
            // Placement depends on file order, so FeedBack is moved to the end afterward. For
            // example, [FeedBack, Help] becomes [Help, FeedBack].
            ModuleButtonControl feedbackButton = null;
            foreach (ModuleButtonControl tmpControl in StaticBottomStackPanel1.Children)
            {
                if (tmpControl.Name.Equals("FeedBack"))
                {
                    feedbackButton = tmpControl;
                    break;
                }
            }
            if (feedbackButton != null)
            {
                // A WPF element can have only one parent, so the button is removed before it is
                // appended again.
                StaticBottomStackPanel1.Children.RemoveAt(StaticBottomStackPanel1.Children.IndexOf(feedbackButton));
                StaticBottomStackPanel1.Children.Add(feedbackButton);
            }
            #endregion

            #endregion
        }

        /// <summary>
        /// Reruns the whole startup sequence, including the splash animations and module loading.
        /// </summary>
        private void button_Click(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            start_app_init();
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        delegate void delegate_update_module_BG_Color(Brush BGColor);

        /// <summary>
        /// Paints the background of the button named Update in the bottom panel. A child that is
        /// not a ModuleButtonControl makes the cast throw, and the catch logs it.
        /// </summary>
        private void update_module_BG_Color(Brush BGColor)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            string strModuleName = "Update";
            try
            {
                for (int i = 0; i < StaticBottomStackPanel1.Children.Count; i++)
                {
                    ModuleButtonControl tmpControl = (ModuleButtonControl)StaticBottomStackPanel1.Children[i];
                    if (strModuleName == tmpControl.Name)
                    {
                        tmpControl.ControlGrid.Background = BGColor;
                        tmpControl.UpdateLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                   MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Changes only the colours given as non-null. In the top panel it sets background and
        /// label colour. In the bottom panel it also swaps the image for the matching module's
        /// getModuleLogoImage2, and the last module with that name wins. It must run on the UI
        /// thread, which is why the analysis worker calls it through the Dispatcher.
        /// </summary>
        private void module_button_change_to_highlight(string ModuleName, Brush BGColor, Brush FGColor)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            try
            {
                for (int i = 0; i < ModuleButtonStackPanel1.Children.Count; i++)
                {
                    ModuleButtonControl tmpControl = (ModuleButtonControl)ModuleButtonStackPanel1.Children[i];
                    if (ModuleName == tmpControl.Name)
                    {
                        if (BGColor != null)
                        {
                            tmpControl.ControlGrid.Background = BGColor;
                        }
                        if (FGColor != null)
                        {
                            tmpControl.module_label.Foreground = FGColor;
                        }
                        tmpControl.UpdateLayout();
                    }
                }
                // Bottom-panel buttons also get a second logo; top-panel buttons keep theirs.
                for (int i = 0; i < StaticBottomStackPanel1.Children.Count; i++)
                {
                    ModuleButtonControl tmpControl = (ModuleButtonControl)StaticBottomStackPanel1.Children[i];
                    if (ModuleName == tmpControl.Name)
                    {
                        BitmapImage hlImage = null;
                        // If no listed module has this name, or its second logo is null, the
                        // current image stays.
                        for (int iDB = 0; iDB < ListDashboardInterface.Count; iDB++)
                        {
                            if (ListDashboardInterface[iDB].moduleName == ModuleName)
                            {
                                hlImage = ListDashboardInterface[iDB].getModuleLogoImage2();
                            }
                        }
                        if (hlImage != null)
                        {
                            tmpControl.module_image.Source = hlImage;
                        }
                        if (BGColor != null)
                        {
                            tmpControl.ControlGrid.Background = BGColor;
                        }
                        if (FGColor != null)
                        {
                            tmpControl.module_label.Foreground = FGColor;
                        }
                        tmpControl.UpdateLayout();
                    }
                }
            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        #endregion

        #region Animation
        /// <summary>
        /// Fade durations in milliseconds, used by the splash animations and the cover-grid fades.
        /// </summary>
        private static double fadeinTime = 300.0;
        private static double fadeoutTime = 300.0;
        private static double fadeinwaitTime = 1000.0;
        private static double fadeoutwaitTime = 1000.0;

        #region Fade Out SplashScreen
        /// <summary>
        /// Fades the splash image from its current opacity to 0 in fadeoutTime ms. Completed clears
        /// bWaitforSplashScreen, which lets a waiting WaitForAnimationCompletion(0) return.
        /// Starting from the current opacity avoids a jump if a fade is already under way.
        /// </summary>
        private void fade_out_splashscreen()
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            bWaitforSplashScreen = true;
            Storyboard SplashScreenimageStoryboard = new Storyboard();
            // Create a DoubleAnimation to fade the splash screen image
            DoubleAnimation SplashScreenimageDAnimation =
                    new DoubleAnimation()
                    {
                        From = SplashScreenimage.Opacity,
                        To = 0.0,
                        Duration = new Duration(TimeSpan.FromMilliseconds(fadeoutTime))
                    };
            Storyboard.SetTargetProperty(SplashScreenimageDAnimation, new PropertyPath("Opacity"));
            SplashScreenimageStoryboard.Children.Add(SplashScreenimageDAnimation);
            SplashScreenimageDAnimation.Completed += new EventHandler(fade_out_splashscreen_completed);
            // Begin the animation.
            SplashScreenimage.BeginStoryboard(SplashScreenimageStoryboard);
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Runs on the UI thread when the fade ends. Clearing the flag is its only effect.
        /// </summary>
        private void fade_out_splashscreen_completed(object sender, EventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            bWaitforSplashScreen = false;
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }
        #endregion

        #region Fade in SplashScreen
        /// <summary>
        /// Sets opacity to 0 before reading it as From, so the fade always runs from 0 to 1 in
        /// fadeinTime ms. Completed clears the shared wait flag.
        /// </summary>
        private void fade_in_splashscreen()
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            bWaitforSplashScreen = true;
            SplashScreenimage.Opacity = 0.0;
            Storyboard SplashScreenimageStoryboard = new Storyboard();
            // Create a DoubleAnimation to fade in the splash screen image
            DoubleAnimation SplashScreenimageDAnimation =
                    new DoubleAnimation()
                    {
                        From = SplashScreenimage.Opacity,
                        To = 1.0,
                        Duration = new Duration(TimeSpan.FromMilliseconds(fadeinTime))
                    };
            Storyboard.SetTargetProperty(SplashScreenimageDAnimation, new PropertyPath("Opacity"));
            SplashScreenimageStoryboard.Children.Add(SplashScreenimageDAnimation);
            SplashScreenimageDAnimation.Completed += new EventHandler(fade_in_splashscreen_completed);
            // Begin the animation.
            SplashScreenimage.BeginStoryboard(SplashScreenimageStoryboard);
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        private void fade_in_splashscreen_completed(object sender, EventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            bWaitforSplashScreen = false;
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }
        #endregion

        #region Wait for SplashScreen animation Completion
        /// <summary>
        /// Shared by both Completed handlers and WaitForAnimationCompletion. Callers set it to true
        /// just before each wait.
        /// </summary>
        private static bool bWaitforSplashScreen = true;
        /// <summary>
        /// Waits on the UI thread without freezing it. Each pass queues an empty action at
        /// ApplicationIdle and waits on it, and waiting on the dispatcher's own thread runs a
        /// nested message loop, so rendering and animation Completed handlers keep running. TimeOut
        /// is in seconds and 0 means no limit; for example, TimeOut 1 ends about one second after
        /// the call if nothing clears the flag.
        /// </summary>
        private static void WaitForAnimationCompletion(double TimeOut)
        {
            Stopwatch watch = new Stopwatch();
            watch.Start();
            while (bWaitforSplashScreen)
            {
                if (TimeOut != 0)
                {
                    if (watch.Elapsed.TotalSeconds > TimeOut)
                        break;
                }


                // ApplicationIdle ranks below rendering and input, so each pass lets pending
                // frames and events go first.
                Application.Current.Dispatcher.
                    BeginInvoke(DispatcherPriority.ApplicationIdle, (Action)(() => { })).Wait();
            }
            // The flag ends false whether the wait completed or timed out; the next caller sets it
            // to true again.
            bWaitforSplashScreen = false;
        }
        #endregion
        #endregion

        #region Send Feedback EMail
        /// <summary>
        /// Opens the default mail client through a mailto URI with a fixed subject. The body
        /// "%0D%0A" is a percent-encoded line break, so the message starts with one empty line.
        /// </summary>
        private void SendFeedBackProcess()
        {
            Process.Start(String.Format("mailto:{0}?subject={1}&body={2}",
                FeedBackEmail, "VALVARA Command Center Feedback", "%0D%0A"));
        }
        #endregion

        #region Module Switch
        /// <summary>
        /// Marks the named button active with a black background and full opacity, and dims every
        /// other button to 0.33. It shows the page with the same Name, hides the rest, calls show
        /// on the matching module and hide on all others, and fades the page grid in. When no page
        /// has that name, all pages are hidden and no show or hide calls run. It then starts the
        /// analysis monitor if it is idle.
        /// </summary>
        private void module_switch(string ModuleName)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            #region Hide other control and show the selected control
            try
            {
                #region Change Module Name State
                // Both panels get the same treatment, so exactly the buttons with this name end up
                // active, whichever panel they are in.
                for (int i = 0; i < ModuleButtonStackPanel1.Children.Count; i++)
                {
                    ModuleButtonControl tmpControl = (ModuleButtonControl)ModuleButtonStackPanel1.Children[i];
                    if (ModuleName == tmpControl.Name)
                    {
                        tmpControl.bActiveFlag = true;
                        tmpControl.ControlGrid.Background = Brushes.Black;
                        tmpControl.module_label.Opacity = 1.0;
                        tmpControl.module_image.Opacity = 1.0;
                    }
                    else
                    {
                        tmpControl.bActiveFlag = false;
                        tmpControl.ControlGrid.Background = Brushes.Transparent;
                        tmpControl.module_label.Opacity = 0.33;
                        tmpControl.module_image.Opacity = 0.33;
                    }
                }
                for (int i = 0; i < StaticBottomStackPanel1.Children.Count; i++)
                {
                    ModuleButtonControl tmpControl = (ModuleButtonControl)StaticBottomStackPanel1.Children[i];
                    if (ModuleName == tmpControl.Name)
                    {
                        tmpControl.bActiveFlag = true;
                        tmpControl.ControlGrid.Background = Brushes.Black;
                        tmpControl.module_label.Opacity = 1.0;
                        tmpControl.module_image.Opacity = 1.0;
                    }
                    else
                    {
                        tmpControl.bActiveFlag = false;
                        tmpControl.ControlGrid.Background = Brushes.Transparent;
                        tmpControl.module_label.Opacity = 0.33;
                        tmpControl.module_image.Opacity = 0.33;
                    }
                }
                #endregion

                #region Change Module UI
                for (int i = 0; i < ModuleUIGrid.Children.Count; i++)
                {
                    // The cast relies on ModuleUIGrid holding only module UserControls, which
                    // SearchModuleDlls is the only code here to add.
                    UserControl tmpWinDoc = ((UserControl)ModuleUIGrid.Children[i]);

                    if (ModuleName == tmpWinDoc.Name)
                    {
                        ModuleUIGrid.Children[i].Visibility = Visibility.Visible;
                        ModuleUIGrid.Children[i].Opacity = 1.0;
                        #region new ver 3 //110009
                        // Modules without a page are also told to hide here, because the
                        // comparison runs over every listed module.
                        for (int iLi = 0; iLi < ListDashboardInterface.Count; iLi++)
                        {
                            if (ListDashboardInterface[iLi].moduleName.Replace(" ", "_") == tmpWinDoc.Name)
                            {
                                ListDashboardInterface[iLi].show();
                            }
                            else
                            {
                                ListDashboardInterface[iLi].hide();
                            }
                        }
                        #endregion
                        // The storyboard is begun on ModuleUIGrid, so the whole grid fades from 0
                        // to 1 in 300 ms, not just the selected page.
                        Storyboard ModuleUIStoryboard = new Storyboard();
                        // Create a DoubleAnimation to fade in the selected module.
                        DoubleAnimation ModuleUIDAnimation =
                                new DoubleAnimation()
                                {
                                    From = 0,
                                    To = 1,
                                    Duration = new Duration(TimeSpan.FromMilliseconds(300))
                                };
                        Storyboard.SetTargetProperty(ModuleUIDAnimation, new PropertyPath("Opacity"));
                        ModuleUIStoryboard.Children.Add(ModuleUIDAnimation);
                        ModuleUIGrid.BeginStoryboard(ModuleUIStoryboard);
                    }
                    else
                    {
                        ModuleUIGrid.Children[i].Visibility = Visibility.Hidden;
                    }
                }
                #endregion
                
                #region HPSA Analyze
                // RunWorkerAsync throws on a busy worker, so the IsBusy test keeps a single
                // monitor running. A switch made during an analysis does not start a second one.
                if (!HPSAAnalyzeRunningMonitorbackgroundWorker.IsBusy)
                {
                    bHPSAMonitorLoop = true;
                    HPSAAnalyzeRunningMonitorbackgroundWorker.RunWorkerAsync();
                }
                #endregion
            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                       MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            #endregion
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// One static instance shared by the UI thread and the workers. Calls set a custom
        /// dimension just before the view or event it goes with.
        /// </summary>
        private static GABase GAUtil = new GABase();
        /// <summary>
        /// Resets dimensions 2 to 4 to "None", then fills them from gpusName only when it splits
        /// into exactly three comma-separated items. For example, "A,B,C" sets 2=A, 3=B, 4=C, while
        /// "A,B" leaves all three as "None". Then it sends the /GraphicsSwitcher view.
        /// </summary>
        private void GASendGraphicsSwitcherView()
        {
            #region Send GPU Info.
            RegistryKey myKey_Switch = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\GPU Switcher");

            GAUtil.SetCustomDimension(2 /*GPU name1*/, "None");
            GAUtil.SetCustomDimension(3 /*GPU name2*/, "None");
            GAUtil.SetCustomDimension(4 /*GPU name3*/, "None");
            // The constructor deleted this value, so it is present only once the switcher has
            // written it during this run.
            if (myKey_Switch.GetValue("gpusName") != null)
            {
                string[] array = myKey_Switch.GetValue("gpusName").ToString().Split(',');
                if (array.Length == 3)
                {
                    GAUtil.SetCustomDimension(2 /*GPU name1*/, array[0]);
                    GAUtil.SetCustomDimension(3 /*GPU name2*/, array[1]);
                    GAUtil.SetCustomDimension(4 /*GPU name3*/, array[2]);
                }

            }

            myKey_Switch.Close();
            myKey_Switch.Dispose();
            #endregion
            GAUtil.SendView("/GraphicsSwitcher");
        }

        /// <summary>
        /// SearchModuleDlls named each inner button after its module, so the sender's Name is the
        /// module name. Every click sends a view first. Help and FeedBack then open an external
        /// page or mail and return without switching pages; every other button switches.
        /// Exceptions, including a sender that is not a Button, are logged.
        /// </summary>
        private void module_button_Click(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            #region Module Switch
            try
            {
                // Writes a line that describes the command
                Console.WriteLine(String.Format("Clicked on the {0}. button.", (sender as Button).Name));
                // The same underscore form as the page names, which module_switch needs to match.
                string ModuleName = (sender as Button).Name;
                //Adding send GA Event
                #region // ver 3.0.0.10
                if (ModuleName == "GraphicsSwitcher")
                {
                    GASendGraphicsSwitcherView();
                }
                else if (ModuleName == "NetworkBooster")
                {
                    GAUtil.SetCustomDimension(19, "NetworkBooster");
                    GAUtil.SendView("/" + ModuleName);
                }
                else
                {
                    GAUtil.SendView("/" + ModuleName);
                }
                #endregion
                #region Check 4 EventHappend
                // The event label says whether check_for_update_reg found pending updates at the
                // time of the click.
                if (ModuleName == "Update")
                {
                    int iNeedUpdate = check_for_update_reg();
                    if (iNeedUpdate == 0)
                    {
                        GAUtil.SetCustomDimension(19, "Update");
                        GAUtil.SendEvent("Update", "UpdateClicked", "/Update", 0);
                    }
                    else
                    {
                        GAUtil.SetCustomDimension(19, "Update");
                        GAUtil.SendEvent("Update", "UpdateClicked", "UpdateDetected", 0);
                    }
                }
                #endregion
                #region Check 4.1 OptionModuleButtonClicked
                // Help opens the external page instead of a module page, so the current page
                // stays.
                if (ModuleName == "Help")
                {
                    GAUtil.SendEvent("Help", "HelpClicked", "/Help", 0);
                    Process.Start("http://support.example/go/accelerator-help");
                    return;
                }
                if (ModuleName == "FAQs")
                {
                    GAUtil.SendEvent("FAQ", "FAQClicked", "/FAQs", 0);
                }

                // FeedBack only opens a mail draft and leaves the current page in place.
                if (ModuleName == "FeedBack")
                {
                    GAUtil.SendEvent("Feedback", "FeedbackClicked", "/FeedBack", 0);
                    SendFeedBackProcess();
                    return;
                }
                #endregion
                // FAQs and every module not returned above end up here.
                module_switch(ModuleName);

            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            #endregion
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }
        #endregion

        #region Window_Unloaded
        private void Window_Unloaded(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }
        #endregion

        #region Window_Closing
        /// <summary>
        /// Runs as the window closes, and the close is not cancelled. The window and its taskbar
        /// entry are hidden first. The UI thread then sleeps 5 seconds before the modules are
        /// uninitialized in load order, the panels are emptied and the update API is disposed.
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            Application.Current.MainWindow.Hide();
            this.ShowInTaskbar = false;
            // The window is already hidden, so this blocking pause is not visible, but the UI
            // thread handles nothing during it.
            System.Threading.Thread.Sleep(5000);
            // Uninitialize runs before the panels are cleared, while each module's page is still
            // in the tree.
            for (int iLi = 0; iLi < ListDashboardInterface.Count; iLi++)
            {
                ListDashboardInterface[iLi].uninitialize();
            }
            StaticBottomStackPanel1.Children.Clear();
            ModuleButtonStackPanel1.Children.Clear();
            ModuleUIGrid.Children.Clear();
            // The instance is disposed but not set to null.
            if (updateAPI != null)
            {
                updateAPI.Dispose();
            }

            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }
        #endregion

        /// <summary>
        /// Toggles the button column between 288 and 112 units wide over 100 ms. The arrow rotates
        /// 180 degrees when expanded. The page grid's left margin and the logo grid's width both
        /// animate to the new width minus 32, that is to 256 or 80.
        /// </summary>
        private void ResizeGridButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            try
            {
                double ExpandWidth = 288;
                // The animation holds its end value, so Width reads back exactly 288 once fully
                // expanded. A click during the animation reads a width in between and expands.
                if (ButtonGrid1.Width == ExpandWidth)
                {
                    RotateTransform rotateTransform = new RotateTransform(0);
                    ExpandButtonimage.RenderTransform = rotateTransform;
                    ExpandWidth = 112;
                }
                else
                {
                    RotateTransform rotateTransform = new RotateTransform(180);
                    ExpandButtonimage.RenderTransform = rotateTransform;
                    ExpandWidth = 288;
                }


                // From is the current animated width, so a second click during a run continues
                // from where it is.
                Storyboard ButtonGrid1Storyboard = new Storyboard();
                // Create a DoubleAnimation to expand the selected option control.
                DoubleAnimation ButtonGrid1DAnimation =
                        new DoubleAnimation()
                        {
                            From = ButtonGrid1.Width,
                            To = ExpandWidth,
                            Duration = new Duration(TimeSpan.FromMilliseconds(100)),
                        };
                Storyboard.SetTargetProperty(ButtonGrid1DAnimation, new PropertyPath("Width"));
                ButtonGrid1Storyboard.Children.Add(ButtonGrid1DAnimation);

                // The margin animation keeps the top, right and bottom sides and changes only the
                // left side.
                Storyboard ModuleUIStoryboard = new Storyboard();
                // slide module ui margin (expand or retrct)
                ThicknessAnimation ModuleUIDAnimation =
                        new ThicknessAnimation()
                        {
                            From = new Thickness(ModuleUIGrid.Margin.Left,
                                ModuleUIGrid.Margin.Top, ModuleUIGrid.Margin.Right, ModuleUIGrid.Margin.Bottom),
                            To =  new Thickness(ExpandWidth-32, ModuleUIGrid.Margin.Top,
                                ModuleUIGrid.Margin.Right, ModuleUIGrid.Margin.Bottom),
                            Duration = new Duration(TimeSpan.FromMilliseconds(100))
                        };
                Storyboard.SetTargetProperty(ModuleUIDAnimation, new PropertyPath("Margin"));
                ModuleUIStoryboard.Children.Add(ModuleUIDAnimation);

                Storyboard OMENLOGOGRIDStoryboard = new Storyboard();
                // resize logo grid (expand or retrct)
                DoubleAnimation OMENLOGOGRIDDAnimation =
                        new DoubleAnimation()
                        {
                            From = OMENLOGOGRID.Width,
                            To = ExpandWidth-32,
                            Duration = new Duration(TimeSpan.FromMilliseconds(100))
                        };
                Storyboard.SetTargetProperty(OMENLOGOGRIDDAnimation, new PropertyPath("Width"));
                OMENLOGOGRIDStoryboard.Children.Add(OMENLOGOGRIDDAnimation);

                ButtonGrid1.BeginStoryboard(ButtonGrid1Storyboard);
                ModuleUIGrid.BeginStoryboard(ModuleUIStoryboard);
                OMENLOGOGRID.BeginStoryboard(OMENLOGOGRIDStoryboard);
            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}:catch Exception {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }

            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));

        }

        /// <summary>
        /// Runs before ContentRendered, so the worker handlers attached here exist when
        /// start_app_init starts any worker. It also decides whether the window must shrink to fit
        /// the screen, hooks the message procedure, hides the splash image until its fade-in, and
        /// sends the session-start data.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            double factor = NativeCodeLibrary.NativeCodeLib.GetSystemDPI();


            // The window handle exists by Loaded, so the hook on window messages can be added
            // here.
            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            hwndSource.AddHook(WndProc);
            System.Drawing.Rectangle resolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);
            int XResolution = NativeCodeLibrary.NativeCodeLib.GetPhysicalScreenResolutionWidth();
            int YResolution = NativeCodeLibrary.NativeCodeLib.GetPhysicalScreenResolutionHeight();
            Logger(string.Format("dpiFactory:{0} graphics.DpiX:{1} M11:{2} Width:{3} Height:{4} resolution.Width{5} resolution.Height{6} XRes{7} YRes{8} cppDPI:{9}",
                                    0, graphics.DpiX, hwndSource.CompositionTarget.TransformFromDevice.M11,
                                    Application.Current.MainWindow.Width, Application.Current.MainWindow.Height,
                                    resolution.Width, resolution.Height, XResolution, YResolution, factor));

            // Ratio of the physical screen width to the screen width in WPF units. For example,
            // XResolution 3840, resolution.Width 3840 and M11 0.5 give 3840 / 1920 = 2.0, which is
            // below dpiForScaling.
            var dpiFactory = (XResolution) / (resolution.Width * hwndSource.CompositionTarget.TransformFromDevice.M11);
            var dpiFactory2 =
            (YResolution) / (resolution.Height * hwndSource.CompositionTarget.TransformFromDevice.M22);
            Logger(string.Format("dpiFactory:{0} graphics.DpiX:{1} M11:{2} Width:{3} Height:{4} resolution.Width{5} resolution.Height{6} XRes{7} YRes{8} cppDPI:{9}",
                                    dpiFactory, graphics.DpiX, hwndSource.CompositionTarget.TransformFromDevice.M11,
                                    Application.Current.MainWindow.Width, Application.Current.MainWindow.Height,
                                    resolution.Width, resolution.Height, XResolution, YResolution, factor));
            var widthTobe = Application.Current.MainWindow.Width;
            var HeightTobe = Application.Current.MainWindow.Height;
            // The screen width in device-independent units, for example 3840 × 0.5 = 1920.
            var DpiTobe = resolution.Width * hwndSource.CompositionTarget.TransformFromDevice.M11;

            // Scaling is needed when the DPI ratio reaches dpiForScaling or the window is wider
            // than scalingFactor times the screen. For example, width 1280 on a 1920-unit screen
            // compares with 1344 and needs no scaling by width.
            if (dpiFactory >= dpiForScaling || (widthTobe) > (DpiTobe * scalingFactor))
            {
                #region Calculate Scaling factor
                // A smaller factor replaces the default only when the screen is narrower than the
                // window. For example, a 1024-unit screen gives 716.8 / 1280 = 0.56, which is
                // below 0.7, so 0.56 is used.
                if ((widthTobe) > (DpiTobe * scalingFactor))
                {
                    var newScalingFactor = ((DpiTobe * scalingFactor) / widthTobe);
                    if (newScalingFactor < scalingFactor)
                    {
                        scalingFactor = newScalingFactor;
                    }
                }

                #endregion
                scalingNeeded = true;
                // The design size 1280 × 912 is scaled, for example by 0.7 to 896 × 638.4.
                Application.Current.MainWindow.Width = 1280 * scalingFactor;
                Application.Current.MainWindow.Height = 912 * scalingFactor;
                Logger(string.Format("dpiFactory:{0} graphics.DpiX:{1} M11:{2} Width:{3} Height:{4} resolution.Width{5} resolution.Height{6} XRes{7} YRes{8} cppDPI:{9}",
                                    dpiFactory, graphics.DpiX, hwndSource.CompositionTarget.TransformFromDevice.M11,
                                    Application.Current.MainWindow.Width, Application.Current.MainWindow.Height,
                                    resolution.Width, resolution.Height, XResolution, YResolution, factor));
                var ScreenWidthDPI = SystemParameters.PrimaryScreenWidth;
                var ScreenHeightDPI = SystemParameters.PrimaryScreenHeight;
                var currentWidthDPI = this.Width;
                var currentHeightDPI = this.Height;
                // The window is centred on the primary screen using WPF units from
                // SystemParameters.
                this.Left = ScreenWidthDPI / 2 - currentWidthDPI / 2;
                this.Top = ScreenHeightDPI / 2 - currentHeightDPI / 2;
            }


            if ((Manufacturer == Manufacturers.HP))
            {
                #region HPSA Thread

                // The handlers are attached only on Manufacturers.HP. Elsewhere the workers have
                // no DoWork, so a RunWorkerAsync from module_switch completes at once and does
                // nothing.
                RunHPSAAnalyzebackgroundWorker.WorkerReportsProgress = true;
                RunHPSAAnalyzebackgroundWorker.DoWork +=
                        new DoWorkEventHandler(RunHPSAAnalyze_BackgroundWorker_DoWork);
                RunHPSAAnalyzebackgroundWorker.ProgressChanged +=
                        new ProgressChangedEventHandler(RunHPSAAnalyze_BackgroundWorker_ProgressChanged);
                RunHPSAAnalyzebackgroundWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(RunHPSAAnalyze_BackgroundWorker_RunWorkerCompleted);

                HPSAAnalyzeRunningMonitorbackgroundWorker.WorkerReportsProgress = true;
                HPSAAnalyzeRunningMonitorbackgroundWorker.DoWork +=
                        new DoWorkEventHandler(HPSAAnalyze_RunningMonitor_BackgroundWorker_DoWork);
                HPSAAnalyzeRunningMonitorbackgroundWorker.ProgressChanged +=
                        new ProgressChangedEventHandler(HPSAAnalyze_RunningMonitor_BackgroundWorker_ProgressChanged);
                HPSAAnalyzeRunningMonitorbackgroundWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(HPSAAnalyze_RunningMonitor_BackgroundWorker_RunWorkerCompleted);

                HPSAServiceStatusMonitorbackgroundWorker.WorkerReportsProgress = false;
                HPSAServiceStatusMonitorbackgroundWorker.DoWork +=
                        new DoWorkEventHandler(HPSAServiceStatusMonitor_BackgroundWorker_DoWork);
                HPSAServiceStatusMonitorbackgroundWorker.ProgressChanged +=
                        new ProgressChangedEventHandler(HPSAServiceStatusMonitor_BackgroundWorker_ProgressChanged);
                HPSAServiceStatusMonitorbackgroundWorker.RunWorkerCompleted +=
                        new RunWorkerCompletedEventHandler(HPSAServiceStatusMonitor_BackgroundWorker_RunWorkerCompleted);
                #endregion
            }

            // Hidden here so the first visible frame has no splash image before
            // fade_in_splashscreen runs.
            SplashScreenimage.Opacity = 0.0;
            SendSessionOnceGA();

            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Recreated on each SendSessionOnceGA call that finds the BIOS key, because Dictionary.Add
        /// would throw on the repeated keys of a reused instance.
        /// </summary>
        public static Dictionary<string, string> PlatformLabel { get; set; }
        /// <summary>
        /// Sets the session-wide custom dimensions from several sources: system registry properties
        /// (7, 8, 11–16, 18), the module lists (5, 6), the culture's region (18), the manufacturer
        /// (20), the BIOS SKU (9, 10) and the board label (17, 18). It then starts a session and
        /// sends the /SplashScreen view. Dimensions 17 and 18 are set several times, and the last
        /// value before that view stands.
        /// </summary>
        private void SendSessionOnceGA()
        {
            #region Pass Custom Dimenssion.
            string strValue = "";
            // OpenSubKey returns null when the key is missing, which the else branch handles by
            // setting every one of these dimensions to "Unknown".
            RegistryKey regSystemInfo = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\MellaDor\System Properties");
            if (regSystemInfo != null)
            {
                // The "Unknown" default covers a missing value name. The string cast needs each
                // value to be stored as a string.
                strValue = (string)regSystemInfo.GetValue("systemboardproductid", "Unknown");
                GAUtil.SetCustomDimension(18, strValue);

                strValue = (string)regSystemInfo.GetValue("country", "Unknown");
                GAUtil.SetCustomDimension(7, strValue);

                strValue = (string)regSystemInfo.GetValue("Language", "Unknown");
                GAUtil.SetCustomDimension(8, strValue);

                strValue = (string)regSystemInfo.GetValue("Hardwaretype", "Unknown");
                GAUtil.SetCustomDimension(11, strValue);

                strValue = (string)regSystemInfo.GetValue("Platformcode", "Unknown");
                GAUtil.SetCustomDimension(12, strValue);

                strValue = (string)regSystemInfo.GetValue("Productnumber", "Unknown");
                GAUtil.SetCustomDimension(13, strValue);

                strValue = (string)regSystemInfo.GetValue("Productname", "Unknown");
                GAUtil.SetCustomDimension(14, strValue);

                strValue = (string)regSystemInfo.GetValue("Release", "Unknown");
                GAUtil.SetCustomDimension(15, strValue);

                strValue = (string)regSystemInfo.GetValue("Segment", "Unknown");
                GAUtil.SetCustomDimension(16, strValue);
                regSystemInfo.Close();
                regSystemInfo.Dispose();
            }
            else
            {
                Logger(string.Format("{0} - regSystemInfo:null missing SOFTWARE\\MellaDor\\System Properties", MethodInfo.GetCurrentMethod().Name));
                strValue = "Unknown";
                GAUtil.SetCustomDimension(7, strValue);//Country
                GAUtil.SetCustomDimension(8, strValue);//Language
                GAUtil.SetCustomDimension(11, strValue);//HardWare Type
                GAUtil.SetCustomDimension(12, strValue);//Platform Code
                GAUtil.SetCustomDimension(13, strValue);//Product Number
                GAUtil.SetCustomDimension(14, strValue);//Product Name
                GAUtil.SetCustomDimension(15, strValue);//Relase Version
                GAUtil.SetCustomDimension(16, strValue);//Product Segget
                GAUtil.SetCustomDimension(18, strValue);//SystemboardID
            }
            #endregion

            #region CD5 and CD6
            string szValue_AllAvailableModule = "";
            string szValue_AllLoadedModule = "";
            RegistryKey regKey_programversion = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            // These values were written by SearchModuleDlls in an earlier launch; on a first run
            // both read "Unknown".
            szValue_AllAvailableModule = (string)regKey_programversion.GetValue("AllAvailableModule", "Unknown");
            szValue_AllLoadedModule = (string)regKey_programversion.GetValue("AllLoadedModule", "Unknown");
            regKey_programversion.Close();
            regKey_programversion.Dispose();

            GAUtil.SetCustomDimension(5, szValue_AllAvailableModule);
            GAUtil.SetCustomDimension(6, szValue_AllLoadedModule);
            GAUtil.SetCustomDimension(17, "Unknown");
            #endregion

            #region  CD18
            string CultureDisplay;
            // RegionInfo needs a specific culture name such as "en-US"; its DisplayName is the
            // country or region name.
            CultureDisplay = new RegionInfo((new CultureInfo(CultureInfo.CurrentCulture.Name)).Name).DisplayName;
            GAUtil.SetCustomDimension(18, CultureDisplay);
            #endregion

            #region  CD20
            // Dimension 20 sends "Yes" or "No" from the cached Manufacturer value.
            string szHP = "No";
            if (Manufacturer == Manufacturers.HP)
            {
                szHP = "Yes";
            }
            GAUtil.SetCustomDimension(20, szHP);
            #endregion

            #region CD9 CD10 CD17
            RegistryKey regSystemBios = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\BIOS");
            if (regSystemBios != null)
            {
                strValue = (string)regSystemBios.GetValue("SystemSKU", "Unknown");
                GAUtil.SetCustomDimension(9, strValue);
                // The SKU is used only if it holds a '#' and has no '@' after its first character.
                // Otherwise dimensions 9 and 10 are "Unknown". For example, "ABC12#XYZ" passes,
                // while "ABC12" or "AB@C#1" do not.
                if (strValue.CompareTo("Unknown") == 0 ||
                    strValue.IndexOf("#") < 0 ||
                    strValue.IndexOf("@") > 0)
                {
                    GAUtil.SetCustomDimension(9, "Unknown");
                    GAUtil.SetCustomDimension(10, "Unknown");
                }
                else
                {
                    // Splitting at '#' puts the part before it in dimension 9 and the part after
                    // it in dimension 10. For example, "ABC12#XYZ" gives 9=ABC12 and 10=XYZ.
                    string[] grab = strValue.Split('#');

                    if (grab.Length > 0)
                    {
                        if (grab[0] != null)
                        {
                            GAUtil.SetCustomDimension(9, grab[0]);
                        }

                        if (grab.Length > 1 && grab[1] != null)
                        {
                            GAUtil.SetCustomDimension(10, grab[1]);
                        }
                    }
                }

                // BaseBoardProduct overwrites dimension 18 and is then looked up in PlatformLabel
                // for dimension 17.
                strValue = (string)regSystemBios.GetValue("BaseBoardProduct", "Unknown");
                GAUtil.SetCustomDimension(18, strValue);
                PlatformLabel = new Dictionary<string, string>();
                PlatformLabel.Add("81A0", "Safron 1.0");
                PlatformLabel.Add("81A1", "Safron 1.1");
                PlatformLabel.Add("827E", "Sphinx 1.0/2.0");//SS2 merge 1.0 and 2.0 on the same Product #
                PlatformLabel.Add("827D", "Oldman");
                PlatformLabel.Add("82C1", "Kerberos 1.0");
                PlatformLabel.Add("827F", "Kerberos 1.1");
                PlatformLabel.Add("8269", "Schumi27-I 1.0");
                PlatformLabel.Add("82F3", "Schumi27-I 1.1");
                PlatformLabel.Add("826A", "Schumi34-I 1.0/2.0");
                string Value = "Unknown";
                // The lookup is an exact, case-sensitive key match. A miss returns a default pair
                // whose Value is null, so dimension 17 becomes "Unknown".
                var result = PlatformLabel.FirstOrDefault(x => x.Key == strValue);
                if (result.Value != null)
                {
                    Value = result.Value.ToString();
                }
                GAUtil.SetCustomDimension(17, Value);
            }
            else
            {
                strValue = "Unknown";
                GAUtil.SetCustomDimension(9, strValue);
                GAUtil.SetCustomDimension(10, strValue);
                GAUtil.SetCustomDimension(17, strValue);
                GAUtil.SetCustomDimension(18, strValue);//System Board Id.
            }
            #endregion

            #region GA session start
            // this is a session number configurator to trigger linear graph
            GAUtil.SetStartSession(true);
            // This is the first view sent in the session that was just started.
            GAUtil.SendView("/SplashScreen");
            #endregion
        }


        #region Auto Scaling Setting Above DPIX 130%
        #region DPI Code
        private static double m_currentDPI;
        private static double m_systemDPI;
        private static double m_wpfDPI;
        private static double m_scaleFactor;
        private static double currentDPI_X;
        private static double currentDPI_Y;
        /// <summary>
        /// Threshold for dpiFactory in Window_Loaded; a ratio of 2.5 or more forces scaling even
        /// when the window fits.
        /// </summary>
        private const double dpiForScaling = 2.5;

        /// <summary>
        /// Window message constants.
        /// </summary>
        private const int WM_DPICHANGED = 0x02E0; // 736
        /// <summary>
        /// Set by Window_Loaded. It enables doScaling on every MainGrid size change afterward.
        /// </summary>
        private static bool scalingNeeded = false;



        /// <summary>
        /// Applies a uniform ScaleTransform as the LayoutTransform of the window's first visual
        /// child, so layout uses the scaled size, or clears it when the factor is 1.0. The test
        /// reads m_scaleFactor while the transform uses the parameter; OnChangeDpi passes the same
        /// value.
        /// </summary>
        private void UpdateLayoutTransform(double scaleFactor)
        {
            var child = GetVisualChild(0);
            if (m_scaleFactor != 1.0)
            {
                var scale = new ScaleTransform(scaleFactor, scaleFactor);
                child.SetValue(LayoutTransformProperty, scale);
            }
            else
            {
                child.SetValue(LayoutTransformProperty, null);
            }
        }

        /// <summary>
        /// Any logic that should run when the DPI changes should go here.
        /// </summary>
        /// <param name="dpiX">The new X DPI.</param>
        /// <param name="dpiY">The new Y DPI.</param>
        private void OnChangeDpi(uint dpiX, uint dpiY)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));

            System.Drawing.Rectangle resolution = System.Windows.Forms.Screen.PrimaryScreen.Bounds;
            System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero);


            HwndSource hwndSource = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
            double factor = NativeCodeLibrary.NativeCodeLib.GetSystemDPI();
            int XResolution = NativeCodeLibrary.NativeCodeLib.GetPhysicalScreenResolutionWidth();
            int YResolution = NativeCodeLibrary.NativeCodeLib.GetPhysicalScreenResolutionHeight();
            // The ratio of the screen bounds width to the physical width. For example, 1920 / 3840
            // = 0.5 halves the layout.
            m_scaleFactor = (resolution.Width) / (double)XResolution;

            UpdateLayoutTransform(m_scaleFactor);

            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Only logs WM_DPICHANGED. handled stays false and the return is zero, so WPF still
        /// processes every message normally.
        /// </summary>
        private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == WM_DPICHANGED)
            {
                Logger(string.Format("{0}: WM_DPICHANGED:", MethodInfo.GetCurrentMethod().Name));
            }
            return IntPtr.Zero;
        }
        #endregion

        #region Scaling Setting for 150% VM Error
        /// <summary>
        /// Wrapper for ScaleValueProperty. Reads and writes go through the dependency property, so
        /// coercion applies to every set.
        /// </summary>
        public double ScaleValue
        {
            get { return (double)GetValue(ScaleValueProperty); }
            set { SetValue(ScaleValueProperty, value); }
        }
        /// <summary>
        /// Default 1.0. Every value passes the coerce callback below before it is stored.
        /// </summary>
        public static readonly DependencyProperty ScaleValueProperty =
            DependencyProperty.Register("ScaleValue", typeof(double), typeof(MainWindow),
              new UIPropertyMetadata(1.0, new PropertyChangedCallback(OnScaleValueChanged), new CoerceValueCallback(OnCoerceScaleValue)));

        /// <summary>
        /// Forwards coercion to the virtual instance method. A non-MainWindow object gets its value
        /// back unchanged.
        /// </summary>
        private static object OnCoerceScaleValue(DependencyObject o, object value)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                return mainWindow.OnCoerceScaleValue((double)value);
            else
                return value;
        }

        protected virtual void OnScaleValueChanged(double oldValue, double newValue)
        {

        }

        private static void OnScaleValueChanged(DependencyObject o, DependencyPropertyChangedEventArgs e)
        {
            MainWindow mainWindow = o as MainWindow;
            if (mainWindow != null)
                mainWindow.OnScaleValueChanged((double)e.OldValue, (double)e.NewValue);
        }

        /// <summary>
        /// NaN becomes 1.0, and anything below 0.1 is raised to 0.1. For example, 0.05 becomes 0.1,
        /// and 0.8 stays 0.8.
        /// </summary>
        protected virtual double OnCoerceScaleValue(double value)
        {
            if (double.IsNaN(value))
                return 1.0f;

            value = Math.Max(0.1, value);
            return value;
        }

        /// <summary>
        /// ios and current_scale always hold the same value, so minscale is scalingFactor when
        /// scaling is needed and 1 otherwise. MainGrid is not a MainWindow, so the static call
        /// returns minscale unchanged; the instance coercion still runs when ScaleValue is set.
        /// </summary>
        private void doScaling()
        {
            double ios = 1;
            double current_scale = 1;
            if (scalingNeeded)
            {
                current_scale = scalingFactor;
                ios = scalingFactor;
            }
            double minscale = Math.Min(ios, current_scale);
            ScaleValue = (double)OnCoerceScaleValue(MainGrid, minscale);
        }

        /// <summary>
        /// Without scalingNeeded, ScaleValue keeps whatever value it last had.
        /// </summary>
        private void MainGrid_SizeChanged(object sender, EventArgs e)
        {
            if (scalingNeeded)
            {
                doScaling();
            }
        }
        #endregion
        public enum Manufacturers
        {
            HP,
            NONHP,
            UNKNOWN
        }
        private static Manufacturers _Manufacturer = Manufacturers.UNKNOWN;
        /// <summary>
        /// Queries WMI Win32_ComputerSystem on first read and caches the result in a static, so
        /// later reads cost nothing. A trimmed, case-sensitive exact match with either of two fixed
        /// names gives HP; any other value, including an empty one, gives NONHP.
        /// </summary>
        private static Manufacturers Manufacturer
        {
            get
            {
                if (_Manufacturer == Manufacturers.UNKNOWN)
                {
                    string value = "";
                    // If the query returns several objects, the last one's Manufacturer is kept.
                    ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                    foreach (ManagementObject system in searcher.Get())
                    {
                        value = system["Manufacturer"].ToString();
                    }

                    if (value.Trim().Equals("MellaDor") || value.Trim().Equals("HP"))
                    {
                        _Manufacturer = Manufacturers.HP;
                    }
                    else
                    {
                        _Manufacturer = Manufacturers.NONHP;
                    }
                }
                return _Manufacturer;
            }
        }
        #endregion


        #region VALVARA COMMAND CENTER Bring Page To Foreground
        /// <summary>
        /// Makes the window visible and restores it. If it is still minimized, it is put back in
        /// the taskbar, set to Normal and activated.
        /// </summary>
        public void BringToForeground()
        {

            this.Visibility = Visibility.Visible;
            SystemCommands.RestoreWindow(this);//Restore for maxi and mini FG
            // RestoreWindow covers maximized and minimized states. This branch catches a window
            // that is still minimized afterward.
            if (WindowState == WindowState.Minimized)
            {
                this.ShowInTaskbar = true;
                WindowState = WindowState.Normal;
                this.Activate();
                // Switching Topmost on and off raises the window above others without leaving it
                // always-on-top.
                this.Topmost = true;
                this.Topmost = false;
                this.Focus();
            }
        }
        #endregion

        private void HPSAServiceStatusMonitor_BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// BackgroundWorker raises this on the thread that started the worker, here the UI thread,
        /// so the buttons can be highlighted directly. It creates the update API, starts the
        /// analysis worker, then reads the counts at once, without waiting for that analysis.
        /// </summary>
        private void HPSAServiceStatusMonitor_BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            #region For HPSA Internal Update Cancellation
            try
            {
                Logger(string.Format("{0}: Create AppUpdates() instance", MethodInfo.GetCurrentMethod().Name));
                // A failure here is only logged and updateAPI stays null, so the analysis worker
                // and the count read do nothing.
                updateAPI = new AppUpdates();
                Logger(string.Format("{0}: Create HPSAMessage() instance", MethodInfo.GetCurrentMethod().Name));
                updateMSG = new HPSAMessage();

            }
            catch (Exception ex)
            {
                Logger(string.Format("{0}: {1}",
                    MethodInfo.GetCurrentMethod().Name, ex.Message));
            }
            #endregion
            // Started only now, so the analysis worker finds the update API.
            int iLoopCount = 123;
            RunHPSAAnalyzebackgroundWorker.RunWorkerAsync(iLoopCount);

            // These counts come from whatever the client stored before the new analysis; the
            // analysis worker highlights Update again when it ends.
            getHPSAUpdateCounts();
            int ret = check_for_update_reg();
            if ((ret == 2) || (ret == 1))
            {
                Brush Color = Brushes.Red;
                module_button_change_to_highlight("Update", null, Color);
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Update", "Highlighted", "UpdateDetected", 0);
            }

            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Blocks this worker until the service reports Running, with no timeout. RunWorkerCompleted
        /// then starts the analysis worker and reads the counts.
        /// </summary>
        private void HPSAServiceStatusMonitor_BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            // WaitForStatus polls the service until it reports Running, so this worker thread is
            // blocked, not the UI.
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            ServiceController svc = new ServiceController();
            svc.ServiceName = "HPSupportSolutionsFrameworkService";
            Logger(string.Format("{0}:WaitForStatus(ServiceControllerStatus.Running)", MethodInfo.GetCurrentMethod().Name));
            svc.WaitForStatus(ServiceControllerStatus.Running);
            Logger(string.Format("{0}:Status changed: Running", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        private void RunHPSAAnalyze_BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        private void RunHPSAAnalyze_BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Waits in two phases, polling every 5 seconds: first until an analysis starts, then until
        /// it ends. For example, an analysis that starts 12 seconds in is seen at the 15-second
        /// poll. If none ever starts, the first loop keeps polling for the life of the process, and
        /// the worker stays busy, so module_switch starts no other monitor.
        /// </summary>
        private void HPSAAnalyze_RunningMonitor_BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            while (!checkHPSAAnalysisIsRunning())
            {
                Thread.Sleep(5000);
            }
            // Each poll also writes HPSAAnalysisState through checkHPSAAnalysisIsRunning.
            while (checkHPSAAnalysisIsRunning())
            {
                Thread.Sleep(5000);
            }
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        private void HPSAAnalyze_RunningMonitor_BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Runs on the UI thread after the monitored analysis ends. It refreshes the counts and
        /// marks Update for result 1 or 2. A later module_switch can then start the monitor again.
        /// </summary>
        private void HPSAAnalyze_RunningMonitor_BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {

            Logger(string.Format("{0}: start", MethodInfo.GetCurrentMethod().Name));
            getHPSAUpdateCounts();
            int ret = check_for_update_reg();
            if ((ret == 2) || (ret == 1))
            {
                Brush Color = Brushes.Red;
                module_button_change_to_highlight("Update", null, Color);
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Update", "Highlighted", "UpdateDetected", 0);
            }

            Logger(string.Format("{0}: end", MethodInfo.GetCurrentMethod().Name));
        }

        #region VALVARA SystemTray
        /// <summary>
        /// Does not close the window. It minimizes it, hides it, removes it from the taskbar and
        /// ends the analytics session. BringToForeground reverses the hiding.
        /// </summary>
        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            WindowState = WindowState.Minimized;
            this.Visibility = Visibility.Hidden;
            this.ShowInTaskbar = false; // Remove the window from taskbar
            GAUtil.SetEndSession(true);
            GAUtil.SendEvent("WindowsButton", "CloseClicked", GAUtil.LastView, 0);
        }
        #endregion

        /// <summary>
        /// Ends the analytics session and minimizes, but keeps the taskbar entry so the user can
        /// restore the window from there.
        /// </summary>
        private void btnMini_Click(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} - start", MethodInfo.GetCurrentMethod().Name));
            GAUtil.SetEndSession(true);
            GAUtil.SendEvent("WindowsButton", "MinimizeClicked", GAUtil.LastView, 0);
            WindowState = WindowState.Minimized;
            SystemCommands.MinimizeWindow(this);
            this.ShowInTaskbar = true;
            Logger(string.Format("{0} - end", MethodInfo.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Hides the window, blocks the UI thread for 5 seconds, launches the named executable,
        /// then closes. Close runs Window_Closing, which sleeps another 5 seconds before cleanup.
        /// </summary>
        private void CriticalUpdateButton_Click(object sender, RoutedEventArgs e)
        {
            GAUtil.SendView("/CriticalUpdatePopup");
            GAUtil.SetCustomDimension(19, "Update");
            GAUtil.SendEvent("Update", "UpdateClicked", "CriticalUpdatePopup", 1);
            Application.Current.MainWindow.Hide();
            this.ShowInTaskbar = false;
            System.Threading.Thread.Sleep(5000);
            // A bare file name, so the process's current directory and the shell's search decide
            // which file runs.
            System.Diagnostics.Process.Start("DorleTro.exe");
            Close();
        }

        /// <summary>
        /// The grid is hidden after its fade ends. It keeps the animated opacity of 0 afterward.
        /// </summary>
        private void fade_out_HPSAUnavailableBlackCoverGrid_complete(object sender, EventArgs e)
        {
            HPSAUnavailableBlackCoverGrid.Visibility = Visibility.Hidden;
            GASendGraphicsSwitcherView();
        }

        /// <summary>
        /// Sends the dismiss event and the GraphicsSwitcher view, then fades the prompt out over
        /// fadeoutTime ms. Completion hides the grid and sends the GraphicsSwitcher view again.
        /// </summary>
        private void HPSADownloadDismissbutton_Click(object sender, RoutedEventArgs e)
        {
            GAUtil.SendView("/InstallHPSAPopup");
            GAUtil.SetCustomDimension(19, "Update");
            GAUtil.SendEvent("HPSA", "DismissClicked", "/InstallHPSAClientPopup", 0);
            GASendGraphicsSwitcherView();
            Storyboard HPSAUnavailableBlackCoverGridStoryboard = new Storyboard();
            // Create a DoubleAnimation to fade out the cover grid
            DoubleAnimation HPSAUnavailableBlackCoverGridDAnimation =
                    new DoubleAnimation()
                    {
                        From = HPSAUnavailableBlackCoverGrid.Opacity,
                        To = 0.0,
                        Duration = new Duration(TimeSpan.FromMilliseconds(fadeoutTime))
                    };
            Storyboard.SetTargetProperty(HPSAUnavailableBlackCoverGridDAnimation, new PropertyPath("Opacity"));
            HPSAUnavailableBlackCoverGridStoryboard.Children.Add(HPSAUnavailableBlackCoverGridDAnimation);
            HPSAUnavailableBlackCoverGridDAnimation.Completed += new EventHandler(fade_out_HPSAUnavailableBlackCoverGrid_complete);
            // Begin the animation.
            HPSAUnavailableBlackCoverGrid.BeginStoryboard(HPSAUnavailableBlackCoverGridStoryboard);
        }

        /// <summary>
        /// Opens the download page, fades the unavailable prompt out, and shows the guide grid
        /// whose Got-it button is handled by HPSAGotitbutton_Click.
        /// </summary>
        private void HPSADownloadDownloadbutton_Click(object sender, RoutedEventArgs e)
        {
            Process.Start("http://www.support.example/go/assistant");
            Storyboard HPSAUnavailableBlackCoverGridStoryboard = new Storyboard();
            // Create a DoubleAnimation to fade out the cover grid
            DoubleAnimation HPSAUnavailableBlackCoverGridDAnimation =
                    new DoubleAnimation()
                    {
                        From = HPSAUnavailableBlackCoverGrid.Opacity,
                        To = 0.0,
                        Duration = new Duration(TimeSpan.FromMilliseconds(fadeoutTime))
                    };
            Storyboard.SetTargetProperty(HPSAUnavailableBlackCoverGridDAnimation, new PropertyPath("Opacity"));
            HPSAUnavailableBlackCoverGridStoryboard.Children.Add(HPSAUnavailableBlackCoverGridDAnimation);
            HPSAUnavailableBlackCoverGridDAnimation.Completed += new EventHandler(fade_out_HPSAUnavailableBlackCoverGrid_complete);
            // Begin the animation.
            HPSAUnavailableBlackCoverGrid.BeginStoryboard(HPSAUnavailableBlackCoverGridStoryboard);

            // The guide becomes visible at once, while the prompt above it is still fading out.
            HPSAUpdateNotifyBlackCoverGrid.Visibility = Visibility.Visible;

            #region Send GA
            GAUtil.SendView("/InstallHPSAPopup");
            GAUtil.SetCustomDimension(19, "Update");
            GAUtil.SendEvent("HPSA", "DownloadHPSAClicked", "/InstallHPSAPopup", 0);
            #endregion

        }

        private void fade_out_HPSAUpdateNotifyBlackCoverGrid_complete(object sender, EventArgs e)
        {
            HPSAUpdateNotifyBlackCoverGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Fades the guide grid out over fadeoutTime ms;
        /// fade_out_HPSAUpdateNotifyBlackCoverGrid_complete then hides it.
        /// </summary>
        private void HPSAGotitbutton_Click(object sender, RoutedEventArgs e)
        {
            #region Send GA
            GAUtil.SendView("/HPSAInstalledPopup");
            GAUtil.SetCustomDimension(19, "Update");
            GAUtil.SendEvent("HPSA", "GotitClicked", "/HPSAInstalledPopup", 0);
            #endregion
            Storyboard HPSAUpdateNotifyBlackCoverGridStoryboard = new Storyboard();
            // Create a DoubleAnimation to fade out the cover grid
            DoubleAnimation HPSAUpdateNotifyBlackCoverGridDAnimation =
                    new DoubleAnimation()
                    {
                        From = HPSAUpdateNotifyBlackCoverGrid.Opacity,
                        To = 0.0,
                        Duration = new Duration(TimeSpan.FromMilliseconds(fadeoutTime))
                    };
            Storyboard.SetTargetProperty(HPSAUpdateNotifyBlackCoverGridDAnimation, new PropertyPath("Opacity"));
            HPSAUpdateNotifyBlackCoverGridStoryboard.Children.Add(HPSAUpdateNotifyBlackCoverGridDAnimation);
            HPSAUpdateNotifyBlackCoverGridDAnimation.Completed += new EventHandler(fade_out_HPSAUpdateNotifyBlackCoverGrid_complete);
            // Begin the animation.
            HPSAUpdateNotifyBlackCoverGrid.BeginStoryboard(HPSAUpdateNotifyBlackCoverGridStoryboard);
        }
        /// <summary>
        /// Hover feedback: half opacity while the pointer is over the resize button, restored to
        /// full on leave.
        /// </summary>
        private void ResizeGridButton_MouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ExpandButtonimage.Opacity = 0.5;
        }

        private void ResizeGridButton_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ExpandButtonimage.Opacity = 1;
        }

        /// <summary>
        /// The continue button is enabled only while the EULA box is checked; the grey and black
        /// text mark the two states.
        /// </summary>
        private void EULACheckBox_Checked(object sender, RoutedEventArgs e)
        {
            button2.IsEnabled = true;
            button2.Foreground = new SolidColorBrush(Colors.Black);
        }

        private void EULACheckBox_Unchecked(object sender, RoutedEventArgs e)
        {
            button2.IsEnabled = false;
            button2.Foreground = new SolidColorBrush(Colors.Gray);
        }

        /// <summary>
        /// Stores 1, which differs from the 9999 that start_app_init tests for, so the EULA grid
        /// stays hidden on later launches.
        /// </summary>
        private void EULAContinueButton_Click(object sender, RoutedEventArgs e)
        {
            RegistryKey myKey_settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            myKey_settings.SetValue("EULAAgreeChecked", 1);
            myKey_settings.Close();
            myKey_settings.Dispose();
            UniversalEULAMessageGrid.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Modules pass a string as the sender. A non-string sender becomes null and matches
        /// nothing. "ExitFromSysTray" ends the session and closes the window. "SystemTrayOpen" only
        /// starts an analytics session. "out" shows the GPU message grid and "in" hides it, each
        /// with its own error event.
        /// </summary>
        private void GpuModuleNotification(object sender, EventArgs e)
        {
            string message = @sender as string;
            if (message == "ExitFromSysTray")
            {
                GAUtil.SetEndSession(true);

                GAUtil.SendEvent("WindowsButton", "ExitFromSysTray", GAUtil.LastView, 1);
                Close();
            }
            if (message == "SystemTrayOpen")
            {
                GAUtil.SetStartSession(true);
                GAUtil.SendEvent("WindowsButton", "OpenFromSysTray", GAUtil.LastView, 1);
            }
            if (message == "out")
            {
                GpuMessageGrid.Visibility = Visibility.Visible;
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("Error", "Occurred", "VALVARAAcceleratorNotDetected", 0);
            }
            if (message == "in")
            {
                GpuMessageGrid.Visibility = Visibility.Hidden;
                GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
                GAUtil.SendEvent("Error", "Solved", "VALVARAAcceleratorNotDetected", 0);
            }
        }

        /// <summary>
        /// The four dots jump straight to a page. Each branch sets every dot, button, image and
        /// text, so any page can be reached from any other, and WelcomeStep is updated to match for
        /// the Next and Back buttons.
        /// </summary>
        private void WelcomeState_MouseUp(object sender, MouseButtonEventArgs e)
        {
            Ellipse TempState = sender as Ellipse;
            #region state-1
            if (TempState == WelcomeState1)
            {
                WelcomeStep = 1;
                WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_1.png", UriKind.Absolute));
                WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen1"].ToString();
                WelcomeBackBtn.Visibility = Visibility.Hidden;
                WelcomeNextBtn.Visibility = Visibility.Visible;
                WelcomeConfirmBtn.Visibility = Visibility.Hidden;

                WelcomeState1.Fill.Opacity = 100;
                WelcomeState2.Fill.Opacity = 0;
                WelcomeState3.Fill.Opacity = 0;
                WelcomeState4.Fill.Opacity = 0;
                WelcomeHighlight.Visibility = Visibility.Hidden;
                GAUtil.SendView("/Welcome_1");
                return;
            }
            #endregion
            #region state-2
            if (TempState == WelcomeState2)
            {
                WelcomeStep = 2;
                WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_2.png", UriKind.Absolute));
                WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen2"].ToString();
                WelcomeBackBtn.Visibility = Visibility.Visible;
                WelcomeNextBtn.Visibility = Visibility.Visible;
                WelcomeConfirmBtn.Visibility = Visibility.Hidden;

                WelcomeState1.Fill.Opacity = 0;
                WelcomeState2.Fill.Opacity = 100;
                WelcomeState3.Fill.Opacity = 0;
                WelcomeState4.Fill.Opacity = 0;
                WelcomeHighlight.Visibility = Visibility.Hidden;
                GAUtil.SendView("/Welcome_2");
                return;
            }
            #endregion
            #region state-3
            if (TempState == WelcomeState3)
            {
                WelcomeStep = 3;
                WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_3.png", UriKind.Absolute));
                WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen3"].ToString();
                WelcomeBackBtn.Visibility = Visibility.Visible;
                WelcomeNextBtn.Visibility = Visibility.Visible;
                WelcomeConfirmBtn.Visibility = Visibility.Hidden;

                WelcomeState1.Fill.Opacity = 0;
                WelcomeState2.Fill.Opacity = 0;
                WelcomeState3.Fill.Opacity = 100;
                WelcomeState4.Fill.Opacity = 0;
                WelcomeHighlight.Visibility = Visibility.Hidden;
                GAUtil.SendView("/Welcome_3");
                return;
            }
            #endregion
            #region state-4
            if (TempState == WelcomeState4)
            {
                WelcomeStep = 4;
                WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_4.png", UriKind.Absolute));
                WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen4"].ToString();
                // Page 4 sets the text to opaque white; the other dot branches leave the colour as
                // it is.
                WelcomeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                WelcomeBackBtn.Visibility = Visibility.Visible;
                WelcomeNextBtn.Visibility = Visibility.Hidden;
                WelcomeConfirmBtn.Visibility = Visibility.Visible;

                WelcomeState1.Fill.Opacity = 0;
                WelcomeState2.Fill.Opacity = 0;
                WelcomeState3.Fill.Opacity = 0;
                WelcomeState4.Fill.Opacity = 100;
                WelcomeHighlight.Visibility = Visibility.Visible;
                GAUtil.SendView("/Welcome_4");
                return;
            }
            #endregion
        }
        /// <summary>
        /// Next moves one page forward from pages 1 to 3, and Back one page back from pages 2 to 4.
        /// Only the two dots involved change, so WelcomeStep must match the lit dot, which both
        /// welcome handlers keep true. Next is hidden on page 4 and Back on page 1, so the
        /// remaining cases do nothing.
        /// </summary>
        private void WelcomeStepBtn_Click(object sender, RoutedEventArgs e)
        {
            Button TBtn = sender as Button;
            if (TBtn == WelcomeNextBtn)
            {
                if (WelcomeStep == 1)
                {
                    WelcomeStep += 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_2.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen2"].ToString();
                    WelcomeState1.Fill.Opacity = 0;
                    WelcomeState2.Fill.Opacity = 100;
                    WelcomeBackBtn.Visibility = Visibility.Visible;
                    WelcomeNextBtn.Visibility = Visibility.Visible;
                    WelcomeConfirmBtn.Visibility = Visibility.Hidden;
                    GAUtil.SendView("/Welcome_2");
                    return;
                }
                else if (WelcomeStep == 2)
                {
                    WelcomeStep += 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_3.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen3"].ToString();
                    WelcomeBackBtn.Visibility = Visibility.Visible;
                    WelcomeNextBtn.Visibility = Visibility.Visible;
                    WelcomeConfirmBtn.Visibility = Visibility.Hidden;
                    WelcomeState2.Fill.Opacity = 0;
                    WelcomeState3.Fill.Opacity = 100;
                    GAUtil.SendView("/Welcome_3");
                    return;
                }
                else if (WelcomeStep == 3)
                {
                    WelcomeStep += 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_4.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen4"].ToString();
                    WelcomeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));
                    WelcomeBackBtn.Visibility = Visibility.Visible;
                    WelcomeNextBtn.Visibility = Visibility.Hidden;
                    WelcomeConfirmBtn.Visibility = Visibility.Visible;
                    WelcomeState3.Fill.Opacity = 0;
                    WelcomeState4.Fill.Opacity = 100;
                    WelcomeHighlight.Visibility = Visibility.Visible;
                    GAUtil.SendView("/Welcome_4");
                    return;
                }
            }

            // The highlight appears only on page 4, so leaving page 4 hides it again.
            if (TBtn == WelcomeBackBtn)
            {
                if (WelcomeStep == 4)
                {
                    WelcomeStep -= 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_3.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen3"].ToString();
                    WelcomeText.Foreground = new SolidColorBrush(Color.FromArgb(255, 255, 255, 255));

                    WelcomeBackBtn.Visibility = Visibility.Visible;
                    WelcomeNextBtn.Visibility = Visibility.Visible;
                    WelcomeConfirmBtn.Visibility = Visibility.Hidden;
                    WelcomeState4.Fill.Opacity = 0;
                    WelcomeState3.Fill.Opacity = 100;
                    WelcomeHighlight.Visibility = Visibility.Hidden;
                    GAUtil.SendView("/Welcome_3");
                    return;
                }
                else if (WelcomeStep == 3)
                {
                    WelcomeStep -= 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_2.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen2"].ToString();
                    WelcomeBackBtn.Visibility = Visibility.Visible;
                    WelcomeNextBtn.Visibility = Visibility.Visible;
                    WelcomeConfirmBtn.Visibility = Visibility.Hidden;
                    WelcomeState3.Fill.Opacity = 0;
                    WelcomeState2.Fill.Opacity = 100;
                    GAUtil.SendView("/Welcome_2");
                    return;
                }
                else if (WelcomeStep == 2)
                {
                    WelcomeStep -= 1;
                    WelcomeImg.Source = new BitmapImage(new Uri("pack://application:,,,/;component/images/Valvara_Welcome_1.png", UriKind.Absolute));
                    WelcomeText.Text = this.Resources["LangAppShellGSWelcomeScreen1"].ToString();
                    WelcomeBackBtn.Visibility = Visibility.Hidden;
                    WelcomeNextBtn.Visibility = Visibility.Visible;
                    WelcomeConfirmBtn.Visibility = Visibility.Hidden;
                    WelcomeState2.Fill.Opacity = 0;
                    WelcomeState1.Fill.Opacity = 100;
                    GAUtil.SendView("/Welcome_1");
                    return;
                }
                return;
            }
        }

        /// <summary>
        /// Stores WelcomeScreenChecked = 1 so start_app_init skips the welcome screen from then on.
        /// It then hides the screen and sends the GraphicsSwitcher view, the page start_app_init
        /// opened first.
        /// </summary>
        private void WelcomeConfirmBtn_Click(object sender, RoutedEventArgs e)
        {
            RegistryKey myKey_settings = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\HP\\VALVARA Accelerator\\Settings");
            myKey_settings.SetValue("WelcomeScreenChecked", 1);
            myKey_settings.Close();
            myKey_settings.Dispose();
            WelcomeScreenGrid.Visibility = Visibility.Hidden;
            GAUtil.SendEvent("WindowsButton", "GotItClicked", "/Welcome_4", 0);
            GASendGraphicsSwitcherView();
        }
    }
}
