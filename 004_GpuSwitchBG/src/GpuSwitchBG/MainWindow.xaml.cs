/*
 * Runs as a hidden window that reacts to two triggers: writes to a command file in the temp
 * directory, and device-topology events from the Thunderbolt WMI namespace. A file write is
 * debounced by a 500 ms DispatcherTimer. The file text then picks one of three GPU actions: enable
 * discrete GPUs, switch automatically to an external GPU, or switch to a GPU by its description.
 * Each runs on a background task through GPU.EnumDevices and DeviceMgr.TriggerDevice. A device
 * event from the supported vendor is debounced the same way, then installs a network filter driver
 * if needed and starts two companion executables. Static counters and the gpuDevices snapshot are
 * shared between the watcher threads, the timer handlers and these tasks.
 */
namespace GpuSwitchBG
{
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Management;
    using System.Text;
    using System.Threading;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Threading;
    using Mellaza.Managers;

    public partial class MainWindow : Window
    {
        /// <summary>
        /// Full path of the command file that OnchangedTimer_Tick reads; its file name must match
        /// the filter set in CreateFileWatcher, or writes to it raise no events.
        /// </summary>
        private static string CLIENT2HOST_FILE = Path.Combine(Path.GetTempPath(), "gpu.not");
        private static Mutex mutex = new Mutex();
        /// <summary>
        /// Number of supported-vendor topology events not yet drained by tb3DeviceInTimer; it is
        /// raised in TB3EventHandler and lowered once per tick in TB3DeviceInEventQueue.
        /// </summary>
        private static int tb3DeviceInCount = 0;
        private static int tb3DeviceOutCount = 0;
        /// <summary>
        /// Number of command-file change events not yet drained; OnChanged raises it and each
        /// OnchangedTimer_Tick lowers it by one until it reaches zero.
        /// </summary>
        private static int onchangedCount = 0;
        /// <summary>
        /// Latest device snapshot from GPU.EnumDevices, reassigned after every enable or disable so
        /// later lookups see the new states.
        /// </summary>
        private static List<GPU> gpuDevices = new List<GPU>();
        /// <summary>
        /// Set once query.cmd reports the driver as present, so later calls to
        /// NetworkFilterDriverInstall return at once without starting any process.
        /// </summary>
        private static bool networkDriverInstalled = false;
        public List<string> SUPPORTED_TB3_MODEL = new List<string>() { "GA1-10-ACCELERATOR" };
        public const string PIPENAME = "OMENACCELERATOR";
        /// <summary>
        /// Each 500 ms timer ticks once per pending count plus one; that last tick does the work,
        /// so a burst of events leads to one action.
        /// </summary>
        private DispatcherTimer tb3DeviceInTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
        private DispatcherTimer tb3DeviceOutTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
        private DispatcherTimer onchangedTimer = new DispatcherTimer() { Interval = TimeSpan.FromMilliseconds(500) };
        private ManagementEventWatcher tb3Watcher;
        private static ManagementEventWatcher watcher;

        /// <summary>
        /// Compared with vendor strings that QueryTB3Vendor has upper-cased, so this value has to
        /// stay upper case to match.
        /// </summary>
        public const string SUPPORTED_TB3_VENDOR = "IXVEVO";

        public MainWindow()
        {
            InitializeComponent();
            this.Loaded += new RoutedEventHandler(this.MainWindow_Loaded);
            this.Closing += new System.ComponentModel.CancelEventHandler(this.MainWindow_Closing);
            // The window is never shown; all of its work starts from the Loaded handler and the
            // watchers it sets up.
            this.Visibility = Visibility.Hidden;
        }

        private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // A device from the supported vendor that is already attached at startup is handled at
            // once, with no topology event needed.
            var deviceVendor = MainWindow.QueryTB3Vendor().FirstOrDefault(x => x == SUPPORTED_TB3_VENDOR);
            if (deviceVendor != null)
            {
                // Driver installation waits on child processes and sleeps, so it runs on a pool
                // thread and the UI thread is not held up.
                Task.Factory.StartNew(() =>
                {
                    NetworkFilterDriverInstall();
                    OAInvoking();
                    HPOMENBGInvoking();
                });
            }

            // The path argument is not read; the watcher always watches the temp directory.
            CreateFileWatcher("");

            // Subscribes to topology events; the property is null if the WMI subscription threw a
            // ManagementException.
            this.Tb3Watcher = MainWindow.ListenTB3Event(TB3EventHandler);
            this.tb3DeviceInTimer.Tick += this.TB3DeviceInEventQueue;
            this.onchangedTimer.Tick += OnchangedTimer_Tick;
        }

        private void OAInvoking()
        {
            //check if OA counter enabled, if enabled then invoke OA
            if (Process.GetProcessesByName("VALVARA Accelerator").Length == 0 && ConfigManager.LaunchWhenConnectedSetting != string.Empty && Convert.ToInt32(ConfigManager.LaunchWhenConnectedSetting) == 1)
            {
                Task.Factory.StartNew(() =>
                {
                    // The executable is resolved from the application base directory and started
                    // with a fixed argument; its Process object is returned from the task but not
                    // used here.
                    return Process.Start(AppDomain.CurrentDomain.BaseDirectory + @"VALVARA Accelerator.exe", "GPUBG");
                });
            }
        }

        private void HPOMENBGInvoking()
        {
            // Uses the same launch setting and process-name check as OAInvoking, but starts a
            // different executable with no arguments.
            if (Process.GetProcessesByName("HPOMENBG").Length == 0 && ConfigManager.LaunchWhenConnectedSetting != string.Empty && Convert.ToInt32(ConfigManager.LaunchWhenConnectedSetting) == 1)
            {
                Task.Factory.StartNew(() =>
                {
                    return Process.Start(AppDomain.CurrentDomain.BaseDirectory + @"HPOMENBG.exe");
                });
            }
        }

        public void CreateFileWatcher(string path)
        {

            // Create a new FileSystemWatcher and set its properties.
            FileSystemWatcher watcher = new FileSystemWatcher();
            // Only LastWrite changes to the command file are reported, so a writer has to change
            // its contents or timestamp to send a command.
            watcher.Path = Path.GetTempPath();

            // Watch for changes in LastWrite times.
            watcher.NotifyFilter = NotifyFilters.LastWrite;
            watcher.Filter = "gpu.not";

            // Add event handlers.
            watcher.Changed += new FileSystemEventHandler(OnChanged);
            // The watcher lives only in this local variable and is not kept in a field.
            watcher.EnableRaisingEvents = true;
        }

        // This filesystem file watcher is for worker receive command
        private void OnChanged(object source, FileSystemEventArgs e)
        {
            // Runs on a FileSystemWatcher thread, so the shared counter is raised atomically. Any
            // event, not only the first, calls Start on the timer.
            if (Interlocked.Increment(ref onchangedCount) >= 1)
            {
                onchangedTimer.Start();
            }
        }

        private void OnchangedTimer_Tick(object sender, EventArgs e)
        {
            // Debounce: each tick drains one pending event. For example, with two change events
            // the count is 2, the first two ticks take it to 0 and return, and the third tick,
            // about 1.5 s after the timer started, reads the file.
            if (onchangedCount > 0)
            {
                Interlocked.Decrement(ref onchangedCount);
                return;
            }
            try
            {
                // The file holds the whole command as plain text. A read failure, such as the file
                // being locked by its writer, goes to the catch and is logged, and no switch
                // happens.
                string gpuName = File.ReadAllText(CLIENT2HOST_FILE);
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL,
                    string.Format("----OnchangedTimer_Tick|gpuName:{0}---", gpuName));

                Task.Factory.StartNew(() =>
                {
                    // Two reserved words pick fixed actions; any other text is treated as a device
                    // description and matched exactly, case included, against GPU.Desc in
                    // SwitchGPU.
                    if (gpuName == "dGPUOnly")
                    {
                        EnabledDiscreteGPU();
                    }
                    else if (gpuName == "eGPUAuto")
                    {
                        AutoSwitchToExternalGPU();
                        
                    }
                    else if (gpuName != null)
                    { 
                       SwitchGPU(gpuName);
                    }
                });
            }
            catch (Exception ex)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, ex.ToString());
            }
            // Reached after both a successful read and a failed one, so the debounce always ends
            // here and the next file write starts a new cycle.
            onchangedTimer.Stop();
            onchangedCount = 0;
        }

        private void TB3DeviceInEventQueue(object sender, EventArgs e)
        {
            // Same drain-then-act scheme as the command-file timer. Three quick events give count
            // 3, three ticks reduce it to 0, and the fourth tick stops the timer and does the work
            // once.
            if (tb3DeviceInCount > 0)
            {
                tb3DeviceInCount--;
                return;
            }
            this.tb3DeviceInTimer.Stop();

            // Installs the driver before either companion process is started, since this task runs
            // the three calls in that order.
            Task.Factory.StartNew(() =>
            {
                NetworkFilterDriverInstall();
                //check if OA counter enabled, if enabled then invoke OA
                HPOMENBGInvoking();
                OAInvoking();
            });
        }

        /// <summary>
        /// Called on a WMI thread for every topology change, whether a device was attached or
        /// removed; only the vendor check below tells the two apart.
        /// </summary>
        private void TB3EventHandler(object sender, EventArrivedEventArgs e)
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------------------TB3EventHandler----------------------------------");

            // Query Device Model
            MainWindow.QueryTB3Model();

            // The vendor list is read again on each event, so this check is false once the
            // supported device has been unplugged.
            var deviceVendor = MainWindow.QueryTB3Vendor().FirstOrDefault(x => x == SUPPORTED_TB3_VENDOR);

            if (deviceVendor != null)
            {
                //reset tb3DeviceOutCount
                tb3DeviceOutCount = 0;
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, $"{deviceVendor}");
                tb3DeviceInCount++;

                // Only the event that takes the count from 0 to 1 starts the timer; later events
                // only lengthen the drain.
                if (tb3DeviceInCount == 1)
                {
                    this.tb3DeviceInTimer.Start();
                }
            }
        }
        /// <summary>
        /// Holds the watcher returned by ListenTB3Event; it is null when the WMI subscription
        /// failed.
        /// </summary>
        public ManagementEventWatcher Tb3Watcher
        {
            get
            {
                return this.tb3Watcher;
            }
            set
            {
                this.tb3Watcher = value;
            }
        }

        /// <summary>
        /// Subscribes the given handler to TbtTopologyChange events in the Thunderbolt WMI
        /// namespace and starts listening. The watcher is kept in a static field and returned. On a
        /// ManagementException, for example when the namespace is not present, it logs the error
        /// and returns null.
        /// </summary>
        public static ManagementEventWatcher ListenTB3Event(EventArrivedEventHandler e)
        {
            try
            {
                // Create Event Query
                ManagementScope scope = new ManagementScope(@"\\localhost\root\Intel\Thunderbolt");
                // Connect throws a ManagementException when the namespace is missing, and the
                // catch below handles that.
                scope.Connect();

                WqlEventQuery wqLEventQuery = new WqlEventQuery("SELECT * FROM TbtTopologyChange");
                watcher = new ManagementEventWatcher(scope, wqLEventQuery);

                watcher.EventArrived += e;

                Console.WriteLine("Waiting for an event...");
                watcher.Start();
            }
            catch (ManagementException ex)
            {
                watcher = null;
                LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, "An error occurred while trying to receive an event: " + ex.Message);
            }
            return watcher;
        }

        /// <summary>
        /// Returns the upper-cased Vendor of every Thunderbolt WMI Device that has one, in
        /// enumeration order, duplicates included. The list is empty when there are no devices or
        /// the query fails. The per-device text built in sb is written to the log only when a
        /// ManagementException occurs.
        /// </summary>
        public static List<string> QueryTB3Vendor()
        {
            List<string> deviceVendors = new List<string>();
            StringBuilder sb = new StringBuilder();
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher(
                      @"root\Intel\Thunderbolt",
                      "SELECT * FROM Device");

                foreach (ManagementObject mo in mos.Get())
                {
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine("Device instance                       ");
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine($"ComputerName: {mo["ComputerName"]}");
                    sb.AppendLine($"ControllerId: {mo["ControllerId"]}");
                    sb.AppendLine($"DevicePower: {mo["DevicePower"]}");
                    sb.AppendLine($"DeviceState: {mo["DeviceState"]}");
                    sb.AppendLine($"DeviceType: {mo["DeviceType"]}");
                    sb.AppendLine($"Errors: {mo["Errors"]}");
                    sb.AppendLine($"IsExternalGpu: {mo["IsExternalGpu"]}");
                    sb.AppendLine($"IsTunneled: {mo["IsTunneled"]}");
                    sb.AppendLine($"Model: {mo["Model"]}");
                    sb.AppendLine($"PortNum: {mo["PortNum"]}");
                    sb.AppendLine($"PositionInChain: {mo["PositionInChain"]}");
                    sb.AppendLine($"UserNotified: {mo["UserNotified"]}");
                    sb.AppendLine($"UUID: {mo["UUID"]}");
                    sb.AppendLine($"Vendor: {mo["Vendor"]}");
                    sb.AppendLine($"Warnings: {mo["Warnings"]}");

                    if (mo["Vendor"] != null)
                    {
                        // Upper-casing makes the match with SUPPORTED_TB3_VENDOR ignore the case
                        // the device reports.
                        deviceVendors.Add(mo["Vendor"].ToString().ToUpper());
                    }
                }
            }
            catch (ManagementException e)
            {
                sb.AppendLine("An error occurred while querying for WMI data: " + e.Message);
                LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
            }
            return deviceVendors;
        }

        /// <summary>
        /// Same query and error handling as QueryTB3Vendor, but collects the upper-cased Model
        /// values; devices with a null Model are skipped.
        /// </summary>
        public static List<string> QueryTB3Model()
        {
            List<string> deviceModels = new List<string>();
            StringBuilder sb = new StringBuilder();
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher(
                      @"root\Intel\Thunderbolt",
                      "SELECT * FROM Device");

                foreach (ManagementObject mo in mos.Get())
                {
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine("Device instance                       ");
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine($"ComputerName: {mo["ComputerName"]}");
                    sb.AppendLine($"ControllerId: {mo["ControllerId"]}");
                    sb.AppendLine($"DevicePower: {mo["DevicePower"]}");
                    sb.AppendLine($"DeviceState: {mo["DeviceState"]}");
                    sb.AppendLine($"DeviceType: {mo["DeviceType"]}");
                    sb.AppendLine($"Errors: {mo["Errors"]}");
                    sb.AppendLine($"IsExternalGpu: {mo["IsExternalGpu"]}");
                    sb.AppendLine($"IsTunneled: {mo["IsTunneled"]}");
                    sb.AppendLine($"Model: {mo["Model"]}");
                    sb.AppendLine($"PortNum: {mo["PortNum"]}");
                    sb.AppendLine($"PositionInChain: {mo["PositionInChain"]}");
                    sb.AppendLine($"UserNotified: {mo["UserNotified"]}");
                    sb.AppendLine($"UUID: {mo["UUID"]}");
                    sb.AppendLine($"Vendor: {mo["Vendor"]}");
                    sb.AppendLine($"Warnings: {mo["Warnings"]}");

                    if (mo["Model"] != null)
                    {
                        deviceModels.Add(mo["Model"].ToString().ToUpper());
                    }
                }
            }
            catch (ManagementException e)
            {
                sb.AppendLine("An error occurred while querying for WMI data: " + e.Message);
                LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
            }
            return deviceModels;
        }

        /// <summary>
        /// Returns the Vendor of the last device in enumeration order that reports one, with its
        /// case kept. It returns an empty string when no device reports a vendor or the query
        /// fails.
        /// </summary>
        public static string QueryThunderBoltDeviceVendorString()
        {
            string vendor = string.Empty;
            StringBuilder sb = new StringBuilder();
            try
            {
                ManagementObjectSearcher mos = new ManagementObjectSearcher(
                      @"root\Intel\Thunderbolt",
                      "SELECT * FROM Device");

                foreach (ManagementObject mo in mos.Get())
                {
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine("Device instance                       ");
                    sb.AppendLine("-----------------------------------");
                    sb.AppendLine($"ComputerName: {mo["ComputerName"]}");
                    sb.AppendLine($"ControllerId: {mo["ControllerId"]}");
                    sb.AppendLine($"DevicePower: {mo["DevicePower"]}");
                    sb.AppendLine($"DeviceState: {mo["DeviceState"]}");
                    sb.AppendLine($"DeviceType: {mo["DeviceType"]}");
                    sb.AppendLine($"Errors: {mo["Errors"]}");
                    sb.AppendLine($"IsExternalGpu: {mo["IsExternalGpu"]}");
                    sb.AppendLine($"IsTunneled: {mo["IsTunneled"]}");
                    sb.AppendLine($"Model: {mo["Model"]}");
                    sb.AppendLine($"PortNum: {mo["PortNum"]}");
                    sb.AppendLine($"PositionInChain: {mo["PositionInChain"]}");
                    sb.AppendLine($"UserNotified: {mo["UserNotified"]}");
                    sb.AppendLine($"UUID: {mo["UUID"]}");
                    sb.AppendLine($"Vendor: {mo["Vendor"]}");
                    sb.AppendLine($"Warnings: {mo["Warnings"]}");

                    if (mo["Vendor"] != null)
                    {
                        vendor = mo["Vendor"].ToString();
                    }
                }
            }
            catch (ManagementException e)
            {
                sb.AppendLine("An error occurred while querying for WMI data: " + e.Message);
                LogManager.LogMsg(LogManager.E_LEVEL.EXCEPTION, sb.ToString());
            }
            return vendor;
        }

        /// <summary>
        /// Runs query.cmd up to 10 times; each time its output contains "not", it waits 2 s and
        /// runs netcfg to install the bundled INF. Any output without "not" counts as installed. If
        /// all 10 tries see "not", the flag stays false and the next call starts over.
        /// </summary>
        private static void NetworkFilterDriverInstall()
        {
            if (networkDriverInstalled)
            {
                return;
            }
            for (int i = 0; i < 10; i++)
            {
                Process proc = new Process()
                {
                    StartInfo =
                        {
                            FileName = string.Format(@"{0}driver\query.cmd", AppDomain.CurrentDomain.BaseDirectory),
                            Arguments = "",
                            UseShellExecute = false,
                            RedirectStandardOutput = true,
                            RedirectStandardError = true,
                            CreateNoWindow = true
                        }
                };

                proc.Start();
                // Only standard output is read, and only after the process has exited.
                proc.WaitForExit();

                string result = proc.StandardOutput.ReadToEnd();

                // A plain substring test on the whole output, so "not" anywhere in it, for example
                // inside another word, counts as not installed.
                if (result.Contains("not"))
                {
                    Thread.Sleep(2000);
                    Process netcfg = new Process();
                    netcfg.StartInfo.FileName = @"c:\windows\system32\netcfg.exe";
                    // /l gives the INF path, /c p sets the protocol component class and /i gives
                    // the component id to install.
                    netcfg.StartInfo.Arguments = string.Format(@"/l ""{0}driver\rtf64x64.inf"" /c p /i nt_rtf64", AppDomain.CurrentDomain.BaseDirectory);
                    netcfg.StartInfo.UseShellExecute = false;
                    netcfg.StartInfo.RedirectStandardOutput = true;
                    netcfg.StartInfo.RedirectStandardError = true;
                    netcfg.StartInfo.CreateNoWindow = true;

                    netcfg.Start();

                    netcfg.WaitForExit();

                    string netcfgOutput = netcfg.StandardOutput.ReadToEnd();
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "-------- Network driver installing ------");
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, $"{netcfg.StartInfo.Arguments}");
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, $"{netcfgOutput}");
                }
                else
                {
                    networkDriverInstalled = true;
                    break;
                }
            }
        }

        /// <summary>
        /// Enables only; nothing is disabled. The integrated GPU is enabled first if it has the
        /// disabled problem code. The list is then read again and every disabled DGPU is enabled,
        /// so a mix such as iGPU plus dGPU ends with both active.
        /// </summary>
        private void EnabledDiscreteGPU()
        {

            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "");
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- Start ------");

            // enable iGPU
            gpuDevices = GPU.EnumDevices();
            var uma = gpuDevices.FirstOrDefault(x => x.Type == "UMA" && x.State == "CM_PROB_DISABLED");
            if (uma != null)
            {
                DeviceMgr.TriggerDevice(uma.ID, DeviceMgr.DEVICE_ENABLE);
            }

            // enable dGPU/xGPU
            gpuDevices = GPU.EnumDevices();
            // The filter keeps only DGPU entries marked disabled, so DGPUs in other states are
            // left alone.
            var dGPUs = gpuDevices.Where(x => x.Type == "DGPU" && x.State == "CM_PROB_DISABLED").ToList();
            if (dGPUs != null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- dGPU Enabling  ------");
                dGPUs.ForEach(x =>
                {    
                    DeviceMgr.TriggerDevice(x.ID, DeviceMgr.DEVICE_ENABLE);
                });
                gpuDevices = GPU.EnumDevices();
            }

            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- END ------");
        }

        /// <summary>
        /// Switches to the first EGPU unless one of two layouts is found, in which case it does
        /// nothing. The first is no DGPU at all, with a started iGPU and a started eGPU. The second
        /// is DGPUs present but none started, with a started iGPU and a started eGPU. For example,
        /// a started dGPU, iGPU and eGPU matches neither, so SwitchGPU disables the dGPU and keeps
        /// the eGPU.
        /// </summary>
        private void AutoSwitchToExternalGPU()
        {
            gpuDevices = GPU.EnumDevices();
            // Any DGPU in any state counts here; dGPUs below holds only the started ones.
            var dGPU = gpuDevices.FirstOrDefault(x => x.Type == "DGPU");
            var iGPU = gpuDevices.FirstOrDefault(x => x.Type == "UMA" && x.State == "DN_STARTED");
            var dGPUs = gpuDevices.Where(x => x.Type == "DGPU" && x.State == "DN_STARTED").ToList();
            var eGPUs = gpuDevices.Where(x => x.Type == "EGPU" && x.State == "DN_STARTED").ToList();


            // if dGPU is avail, then no need to switch
            if (dGPU == null)
            {
                // if no iGPU is avail or no eGPUs are avail then skip
                if (iGPU != null && eGPUs.Count > 0)
                {
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- Skip Auto Swith to eGPU ------");
                    LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "iGPU:enabled, dGPU:NA, eGPU: enabled");
                    return;
                }
            }

            // if dGPU:disabled, iGPU:enabled, eGPU:enabled
            if (dGPU != null && iGPU != null && dGPUs.Count <= 0 && eGPUs.Count > 0)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- Skip Auto Swith to eGPU ------");
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "iGPU:enabled, dGPU:disabled, eGPU: enabled");
                return;
            }

            // The target is the first EGPU in enumeration order, whatever its state, and it is
            // selected by its description.
            var eGPU = gpuDevices.FirstOrDefault(x => x.Type == "EGPU");
            if (eGPU == null) return;
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, $"------- Auto Swith to eGPU ({eGPU.Desc})------");
             
            this.SwitchGPU(eGPU.Desc);
        }

        // Switch GPU
        private void SwitchGPU(string gpuName)
        {
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- Start ------");
            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, $"{nameof(gpuName)}={gpuName}");

            // Enum system devices
            gpuDevices = GPU.EnumDevices();

            // With no devices listed there is nothing to switch, and the method returns before any
            // sleep or log end marker.
            if (gpuDevices.Count <= 0)
            {
                return;
            }

            // enable iGPU
            var uma = gpuDevices.FirstOrDefault(x => x.Type == "UMA" && x.State == "CM_PROB_DISABLED");
            if (uma != null)
            {
                DeviceMgr.TriggerDevice(uma.ID, DeviceMgr.DEVICE_ENABLE);
                // The list is read again so that the UMA presence check below sees the iGPU's new
                // state.
                gpuDevices = GPU.EnumDevices();
            }

            // if iGPU can't found, then force single gpu mode, please
            if (gpuDevices.FirstOrDefault(x => x.Type == "UMA") == null)
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Info, No iGPU detected");

                // When the target is itself an EGPU, no EGPU is disabled, so any other external
                // GPUs stay enabled along with the target.
                if (gpuDevices.FirstOrDefault(x => x.Type == "EGPU" && x.Desc == gpuName) == null)
                {
                    // Disabled other egpus
                    var egpus = gpuDevices.Where(x => x.Type == "EGPU").ToList();
                    if (egpus.Count > 0)
                    {
                        egpus.ForEach(x =>
                        {
                            // Disabled existing egpu device first
                            DeviceMgr.TriggerDevice(x.ID, DeviceMgr.DEVICE_DISABLE);
                        });

                        gpuDevices = GPU.EnumDevices();
                        // The pause gives the device changes time to settle before the target is
                        // looked up and enabled.
                        Thread.Sleep(200);
                    }
                }

                // Enable specific device
                var activedGPU = gpuDevices.FirstOrDefault(x => x.Desc == gpuName);
                if (activedGPU != null)
                {
                    DeviceMgr.TriggerDevice(activedGPU.ID, DeviceMgr.DEVICE_ENABLE);
                    gpuDevices = GPU.EnumDevices();
                    Thread.Sleep(200);
                }
            }
            else
            {
                LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "Info, iGPU detected");

                // Disabled other gpus
                var devices = gpuDevices.Where(x => x.Type != "UMA").ToList();
                // Every GPU except the integrated one is disabled, the target included, which is
                // then enabled again below; the iGPU keeps the display running in between.
                if (devices != null)
                {
                    devices.ForEach(x =>
                    {
                        // Disabled existing device first
                        DeviceMgr.TriggerDevice(x.ID, DeviceMgr.DEVICE_DISABLE);
                    });

                    gpuDevices = GPU.EnumDevices();
                    Thread.Sleep(200);
                }

                // Enable specific device
                var activedGPU = gpuDevices.FirstOrDefault(x => x.Desc == gpuName);
                if (activedGPU != null)
                {
                    DeviceMgr.TriggerDevice(activedGPU.ID, DeviceMgr.DEVICE_ENABLE);
                    gpuDevices = GPU.EnumDevices();
                    Thread.Sleep(200);
                }
            }

            // delay for Notebook Panel refresh to black screen if driver error
            Thread.Sleep(600);

            LogManager.LogMsg(LogManager.E_LEVEL.NORMAL, "------- END ------");
        }
    }
}
