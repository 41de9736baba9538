/*
 * Runs a small window in the corner of the screen that stops running VALVARA Accelerator
 * processes, applies the pending updates whose titles name that product through the AppUpdates API
 * on a BackgroundWorker, then relaunches the product and shuts down. Window_Loaded starts the
 * worker. DoWork collects the matching update ids, applies them, and starts or waits for an
 * analysis run; it signals failure by reporting progress 110, which ProgressChanged turns into the
 * error view. RunWorkerCompleted recounts the matching updates and zeroes the registry counters,
 * then relaunches the product if no error was shown. Otherwise the error view offers Try Again,
 * which reruns the same worker, or Cancel, which relaunches anyway. Static counters, the version
 * string and ErrorFlag are shared between the worker thread and the UI thread, and most steps
 * append to a log file and send analytics events.
 */
using GoogleAnalyticsUtility;
using HP.SupportAssistant;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;

namespace DorleTro
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serializes appends to the log file, because Logger is called from both the UI thread and
        /// the worker thread.
        /// </summary>
        static readonly object locker = new object();
        /// <summary>
        /// Counts of matching updates by Importance value 0, 1 and 2. They are only ever increased,
        /// both in DoWork and again in RunWorkerCompleted. They are only compared with zero, to
        /// decide whether analytics events say Critical or Recommended, with Critical taking
        /// precedence.
        /// </summary>
        private static int iCriticalUpdateNumber = 0;
        private static int iRecommendedUpdateNumber = 0;
        private static int iOptionalUpdateNumber = 0;
        /// <summary>
        /// Version of the last matching update seen. With several matches, the one later in the
        /// list overwrites the earlier.
        /// </summary>
        private static String strPackageVersion = "";
        private static GABase GAUtil = new GABase();
        /// <summary>
        /// Read by the wait loop in DoWork on the worker thread and cleared by
        /// LaunchDashboardAndCloseUpdater, which makes that loop stop waiting for the analysis at
        /// its next check.
        /// </summary>
        private static Boolean bWaitForInstallComplete = true;

        /// <summary>
        /// Created once in Window_Loaded and reused for each Try Again run.
        /// </summary>
        private BackgroundWorker backgroundWorker;
        /// <summary>
        /// Reset at the start of every DoWork run and set by showErrorMessage. RunWorkerCompleted
        /// relaunches the product only while it is still false.
        /// </summary>
        private static Boolean ErrorFlag = false;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Appends one line, prefixed with the current date and time, to the log file. Any failure,
        /// such as a missing folder, is written to Trace instead and never reaches the caller.
        /// </summary>
        private void Logger(String lines)
        {
            try
            {
                string strProccessString = string.Format("{0}:{1}", DateTime.Now, lines);

                // Write the string to a file.append mode is enabled so that the log
                // lines get appended rather than wiping the content
                lock (locker)
                {
                    // Append mode creates the file when it is absent, and FileShare.Read lets
                    // other readers open the log while it is being written.
                    using (FileStream fileStream = new FileStream("C:\\HP\\DATA\\OA\\DorleTro.log", FileMode.Append, FileAccess.Write, FileShare.Read))
                    {
                        using (StreamWriter streamWriter = new StreamWriter(fileStream))
                        {
                            streamWriter.WriteLine(strProccessString);
                        }
                    }
                }

            } catch (Exception myEx)
            {
                Trace.WriteLine(string.Format("{0}:Exception:{1}", MethodBase.GetCurrentMethod().Name, myEx.Message));
            }
        }

        /// <summary>
        /// Runs once the window is shown. It places the window, loads the localized strings, stops
        /// running product processes and starts the update worker. The strings must be merged
        /// before the Resources lookup below; otherwise the lookup returns null and ToString
        /// throws.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0} Start", MethodBase.GetCurrentMethod().Name));

            // Records a page view for the updater before any other work is done.
            GAUtil.SendView("/DorleTro");

            //Get the bounds of the primary display.
            Rect workArea = SystemParameters.WorkArea;

            //Position the window in the lower-right corner.
            Left = workArea.Right - this.Width;
            // WorkArea excludes the taskbar. For example, a work area ending at 1920 by 1040 and a
            // window 400 wide and 128 high put the window at Left 1520, Top 912.
            Top = workArea.Bottom - this.Height;

            //Set the language file to use when loading UI
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("DorleTro"));

            //Display download message
            UpdateTextContentTextBlock.Text = Resources["LangToasterDownloading"].ToString();

            //terminate Accelerator process if it was running...
            Process[] processlist = Process.GetProcesses();
            Logger(string.Format("{0} search processes", MethodBase.GetCurrentMethod().Name));
            // ProcessName carries no .exe extension and is compared exactly, so both the spaced
            // and unspaced names are checked. Every matching instance is killed before the update
            // is applied.
            foreach (Process theprocess in processlist)
            {
                if (theprocess.ProcessName == "VALVARA Accelerator")
                {
                    Logger(string.Format("{0} Found Dashboard process. RUn hProcess.Kill()", MethodBase.GetCurrentMethod().Name));
                    theprocess.Kill();
                }

                //terminate all running instances
                if (theprocess.ProcessName == "VALVARAAccelerator")
                {
                    Logger(string.Format("{0} Found Dashboard process. RUn hProcess.Kill()", MethodBase.GetCurrentMethod().Name));
                    theprocess.Kill();
                }
            }

            //Create new instance of Background Worker
            backgroundWorker = new BackgroundWorker();
            // Progress reporting must be on, because DoWork reports progress 110 to signal
            // failure. With it off, ReportProgress throws.
            backgroundWorker.WorkerReportsProgress = true;
            // Handlers are attached only here. Try Again reuses this worker, so attaching them
            // again would run each handler twice per event.
            backgroundWorker.DoWork += new DoWorkEventHandler(BackgroundWorker_DoWork);
            backgroundWorker.ProgressChanged += new ProgressChangedEventHandler(BackgroundWorker_ProgressChanged);
            backgroundWorker.RunWorkerCompleted += new RunWorkerCompletedEventHandler(BackgroundWorker_RunWorkerCompleted);

            //start the background work
            if (!backgroundWorker.IsBusy)
            {
                Logger(string.Format("{0} Start BackgroundWorker.RunWorkerAsync", MethodBase.GetCurrentMethod().Name));
                // Returns at once; the work goes on on another thread while this handler finishes.
                backgroundWorker.RunWorkerAsync();
            }

            Logger(string.Format("{0} End", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Ends the updater without waiting for the worker to finish.
        /// </summary>
        private void close_button_Click(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodBase.GetCurrentMethod().Name));

            LaunchDashboardAndCloseUpdater();

            Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Runs on a thread-pool thread, so it must not touch UI elements. Results reach the UI
        /// only through ReportProgress, whose handler runs on the UI thread, and through the shared
        /// static fields. Progress 110 is a failure signal, not a percentage.
        /// </summary>
        private void BackgroundWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            Logger(string.Format("{0} start", MethodBase.GetCurrentMethod().Name));
           
            ErrorFlag = false;

            BackgroundWorker backgroundWorker = (BackgroundWorker)sender; //take a reference to the "caller" BW

            try
            {
                //create instance of update api object
                Logger(string.Format("{0} updatesAPI", MethodBase.GetCurrentMethod().Name));
                AppUpdates updatesAPI = new AppUpdates();
                Logger(string.Format("{0} updatesAPI", MethodBase.GetCurrentMethod().Name));

                //report percent for prgress bar
                backgroundWorker.ReportProgress(5);

                //Create message object
                Logger(string.Format("{0} UpdateMSG", MethodBase.GetCurrentMethod().Name));
                HPSAMessage UpdateMSG = new HPSAMessage();
                Logger(string.Format("{0} UpdateMSG", MethodBase.GetCurrentMethod().Name));

                //report percent for prgress bar
                backgroundWorker.ReportProgress(10);

                //Get the update list.Each update in list matches the UpdateInfo struct
                Logger(string.Format("{0}:updatesAPI.GetUpdatesList(null, null)-call", MethodBase.GetCurrentMethod().Name));
                // Both filters are null. The returned list is scanned below for titles that name
                // the product.
                List<HPSAUpdate> updatesList = updatesAPI.GetUpdatesList(null, null);
                Logger(string.Format("{0}:updatesAPI.GetUpdatesList(null, null) - done", MethodBase.GetCurrentMethod().Name));

                //report percent for prgress bar
                backgroundWorker.ReportProgress(15);

                // With no updates at all, nothing is applied and no analysis runs. The run ends
                // without an error, so RunWorkerCompleted goes on to relaunch the product.
                if (updatesList.Count > 0)
                {
                    int iCntVALVARAPackage = 0;
                    for (int i = 0; i < updatesList.Count; i++)
                    {
                        // The match is a substring test on the trimmed, upper-cased title, so any
                        // casing counts. A null title throws here; the outer catch reports it and
                        // the run ends.
                        bool iCompVal = updatesList[i].PackageTitle.Trim().ToUpper().Contains("VALVARA ACCELERATOR");
                        Logger(string.Format("{0}:updatesList[i].PackageTitle.Trim():{1}:iCompVal:{2}", MethodBase.GetCurrentMethod().Name, updatesList[i].PackageTitle.Trim(), iCompVal));
                        if (iCompVal)
                        {
                            Logger("Found VALVARA Accelerator");
                            iCntVALVARAPackage++;
                        }
                    }
                    // The first pass sizes the array and the second fills it, so k ends equal to
                    // iCntVALVARAPackage. For example, 5 updates with 2 matching titles give a
                    // 2-element array and k = 2.
                    String[] UpdateListUpdateIds = new String[iCntVALVARAPackage];
                    Logger(string.Format("Package Found updatesList.Count: {0}", updatesList.Count));
                    Logger(string.Format("Package Found iCntVALVARAPackage: {0}", iCntVALVARAPackage));
                    int k = 0;
                    for (int i = 0; i < updatesList.Count; i++)
                    {
                        bool iCompVal = updatesList[i].PackageTitle.Trim().ToUpper().Contains("VALVARA ACCELERATOR");
                        Logger(string.Format("{0}:updatesList[i].PackageTitle.Trim():{1}:iCompVal:{2}", MethodBase.GetCurrentMethod().Name, updatesList[i].PackageTitle.Trim(), iCompVal));
                        if (iCompVal)
                        {
                            UpdateListUpdateIds[k] = updatesList[i].UpdateId;

                            // An Importance other than 0, 1 or 2 is still applied but is counted
                            // in no total.
                            if (updatesList[i].Importance == 0)
                            {
                                iCriticalUpdateNumber = iCriticalUpdateNumber + 1;
                            }
                            else if (updatesList[i].Importance == 1)
                            {
                                iRecommendedUpdateNumber = iRecommendedUpdateNumber + 1;
                            }
                            else if (updatesList[i].Importance == 2)
                            {
                                iOptionalUpdateNumber = iOptionalUpdateNumber + 1;
                            }
                            strPackageVersion = updatesList[i].PackageVersion;
                            
                            k++;
                            Logger(string.Format("Package Title:{0} Version:{1} UpdateId:{2} Importance:{3}", updatesList[i].PackageTitle, updatesList[i].PackageVersion, updatesList[i].UpdateId, updatesList[i].Importance));
                        }
                    }

                    //Apply updates k > 0
                    if (k > 0)
                    {
                        // Only one category is reported, with Critical taking precedence.
                        // Optional-only updates send no event.
                        if (iCriticalUpdateNumber > 0)
                        {
                            //GA Tags for critical updates
                            GAUtil.SendView("/DorleTro");
                            GAUtil.SetCustomDimension(19, "Update");
                            // The last argument is 0 for notifications, 1 after a successful
                            // apply, and -1 on relaunch or cancel.
                            GAUtil.SendEvent("Notification", "Popup", "CriticalUpdateInProgress", 0);// Critical
                        }
                        else if (iRecommendedUpdateNumber > 0)
                        {
                            //GA Tags for recommended updates
                            GAUtil.SendView("/DorleTro");
                            GAUtil.SetCustomDimension(19, "Update");
                            GAUtil.SendEvent("Notification", "Popup", "RecommendedUpdateInProgress", 0);// Recommended
                        }




                        try
                        {

                            //report percent for prgress bar
                            backgroundWorker.ReportProgress(50);

                            //Here is where the actual process of apply updates happends
                            // Only update package/UpdateId that is applicable to the Valvara 

                            Logger(string.Format("{0}:updaetsAPI.ApplyUpdates(UpdateListUpdateIds) - call", MethodBase.GetCurrentMethod().Name));
                            // Only the ids collected above are passed, so updates for other
                            // products in the list are left alone.
                            Boolean bResult = updatesAPI.ApplyUpdates(UpdateListUpdateIds);
                            // A false result reports 110, which shows the error view. The run
                            // still goes on to report 55 and to handle the analysis below.
                            if (!bResult)
                            {
                                //report percent for prgress bar
                                backgroundWorker.ReportProgress(110);
                            }
                            else
                            {
                                //GA Tags for restart valvara dash after critical installation
                                if (iCriticalUpdateNumber > 0)
                                {
                                    GAUtil.SetCustomDimension(19, "Update");
                                    GAUtil.SendEvent("UpdateRelaunch", "Critical", strPackageVersion, 1);// Critical
                                }
                                else if (iRecommendedUpdateNumber > 0)
                                {
                                    GAUtil.SetCustomDimension(19, "Update");
                                    GAUtil.SendEvent("UpdateRelaunch", "Recommended", strPackageVersion, 1);// Recommended
                                }
                            }
                            Logger(string.Format("{0}:updaetsAPI.ApplyUpdates(UpdateListUpdateIds) ApplyUpdates returns {1} - done", MethodBase.GetCurrentMethod().Name, bResult));

                        }
                        catch (Exception myEx)
                        {
                            // An exception from ApplyUpdates is reported as a failed apply.
                            Logger(string.Format("{0}:updaetsAPI.ApplyUpdates(UpdateListUpdateIds) - exception {1}", MethodBase.GetCurrentMethod().Name, myEx.Message));
                            backgroundWorker.ReportProgress(110);
                        }

                        //report percent for prgress bar
                        backgroundWorker.ReportProgress(55);
                    }

                    // This part runs whenever the list was non-empty, even if no title matched and
                    // nothing was applied.
                    Boolean bAnalysisRunning = false;
                    if (updatesAPI != null)
                    {
                        bAnalysisRunning = updatesAPI.IsAnalysisRunning();

                        //Reg to Signical that RunAnalysis is running when updates were apply.
                        RegistryKey keyHP = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\HP\VALVARA Accelerator\Settings\Updates");
                        // The value stays 1 while the analysis is started and waited on, and is
                        // set back to 0 after the loop. If a call in between throws, the outer
                        // catch runs and the value is left at 1.
                        keyHP.SetValue("HPSAAnalysisState", 1);

                        if (!bAnalysisRunning)
                        {
                            try
                            {
                                // An analysis is started only when none is running. A failure to
                                // start is logged, and the wait below still checks for a running
                                // analysis.
                                Boolean bResult = updatesAPI.RunAnalysis(null, 1);
                                Logger(string.Format("{0}:Initiate updaetsAPI.RunAnalysis {1}", MethodBase.GetCurrentMethod().Name, bResult));
                            }
                            catch (Exception myEx)
                            {
                                Logger(string.Format("{0}:ex:{1}", MethodBase.GetCurrentMethod().Name, myEx.Message));
                            }
                        }
                        else
                        {
                            Logger(string.Format("RunAnalysis is already running bAnalysisRunning:{0}", bAnalysisRunning));
                        }

                        //Check if update complete
                        bAnalysisRunning = updatesAPI.IsAnalysisRunning();
                        // Polls every 3 seconds. Closing or cancelling clears
                        // bWaitForInstallComplete, and the check after each poll then leaves the
                        // loop, so the worker need not wait for the analysis to finish.
                        while (bAnalysisRunning)
                        {
                            Logger(string.Format("Wait for RunAnalysis complete bAnalysisRunning:{0}", bAnalysisRunning));
                            System.Threading.Thread.Sleep(3 * 1000);
                            bAnalysisRunning = updatesAPI.IsAnalysisRunning();

                            //check if Update was still in progress - watchdog timer to exit update wait loop
                            if (!bWaitForInstallComplete)
                            {
                                Logger(string.Format("RunAnalysis() wait aborted:{0}", bWaitForInstallComplete));
                                break;
                            }
                        }
                        Logger(string.Format("Complete RunAnalysis() bAnalysisRunning:{0}", bAnalysisRunning));

                        keyHP.SetValue("HPSAAnalysisState", 0);
                    }
                }
                else
                {
                    Logger("There is no updates");
                }
            }
            catch (Exception myEx)
            {
                // Every failure in the run ends here, so DoWork never throws; it is reported as a
                // failed update.
                Logger(string.Format("{0}:Exception:{1}", MethodBase.GetCurrentMethod().Name, myEx.Message));
                backgroundWorker.ReportProgress(110);
            }

            Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Runs on the UI thread. Only progress 110 has an effect; no other code here handles the
        /// other values.
        /// </summary>
        private void BackgroundWorker_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodBase.GetCurrentMethod().Name));

            if (e.ProgressPercentage == 110)
            {
                showErrorMessage();
            } //end percentage==110

            Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Switches the window to the error view and records the failure. It sets ErrorFlag so
        /// RunWorkerCompleted will not relaunch, sets the registry value LastHPSAAnalysisResultFail
        /// to 1, and shows the Cancel and Try Again buttons. For one run it can be called twice,
        /// once from progress 110 and again from RunWorkerCompleted; both calls leave the same
        /// view, and each sends the analytics event.
        /// </summary>
        private void showErrorMessage()
        {
            if (iCriticalUpdateNumber > 0)
            {
                //GA Tags for critical updates
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Notification", "Popup", "CriticalUpdateError", 0);// Critical
            }
            else if (iRecommendedUpdateNumber > 0)
            {
                //GA Tags for recommended updates
                GAUtil.SendView("/DorleTro");
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Notification", "Popup", "RecommendedUpdateError", 0);// Recommended
            }

            ErrorFlag = true;
            RegistryKey keyHP = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\HP\VALVARA Accelerator\Settings\Updates");
            keyHP.SetValue("LastHPSAAnalysisResultFail", 1);

            //Change UI 
            this.Height = 176;

            //Get the bounds of the primary display.
            Rect workArea = SystemParameters.WorkArea;

            //Position the window in the lower-right corner.
            Left = workArea.Right - this.Width;
            // The window grows to 176 to fit the buttons and is moved up by the same amount, so
            // its bottom edge stays on the bottom of the work area. Going from 128 to 176 moves
            // Top up by 48.
            Top = workArea.Bottom - this.Height;

            //Visibility will change after failed updates
            cancel_button1.Visibility = Visibility.Visible;
            tryagain_button1.Visibility = Visibility.Visible;

            //Display fail prompt
            UpdateTextContentTextBlock.Text = Resources["LangToasterDownloadingError"].ToString();
        }

        /// <summary>
        /// Runs on the UI thread after DoWork returns. DoWork catches its own exceptions, so
        /// e.Error is not consulted, and ErrorFlag alone chooses between relaunching and the error
        /// view.
        /// </summary>
        private void BackgroundWorker_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodBase.GetCurrentMethod().Name));

            try
            {
                Logger(string.Format("{0} updatesAPI", MethodBase.GetCurrentMethod().Name));
                AppUpdates updatesAPI = new AppUpdates();
                Logger(string.Format("{0} updatesAPI", MethodBase.GetCurrentMethod().Name));
                // The list is read again after the apply, and matches add to the totals DoWork
                // already built. Because the totals are only compared with zero, only which
                // categories appear matters.
                List<HPSAUpdate> updatesListforComplete = updatesAPI.GetUpdatesList(null, null);

                for (int i = 0; i < updatesListforComplete.Count; i++)
                {
                    bool iCompVal = updatesListforComplete[i].PackageTitle.Trim().ToUpper().Contains("VALVARA ACCELERATOR");
                    Logger(string.Format("{0}:updatesListforComplete[i].PackageTitle.Trim():{1}:iCompVal:{2}", MethodBase.GetCurrentMethod().Name, updatesListforComplete[i].PackageTitle.Trim(), iCompVal));
                    if (iCompVal)
                    {
                        if (updatesListforComplete[i].Importance == 0)
                        {
                            iCriticalUpdateNumber = iCriticalUpdateNumber + 1;
                        }
                        else if (updatesListforComplete[i].Importance == 1)
                        {
                            iRecommendedUpdateNumber = iRecommendedUpdateNumber + 1;
                        }
                        else if (updatesListforComplete[i].Importance == 2)
                        {
                            iOptionalUpdateNumber = iOptionalUpdateNumber + 1;
                        }
                        strPackageVersion = updatesListforComplete[i].PackageVersion;
                        Logger(string.Format("Package Title:{0} Version:{1} UpdateId:{2} Importance:{3}", updatesListforComplete[i].PackageTitle, updatesListforComplete[i].PackageVersion, updatesListforComplete[i].UpdateId, updatesListforComplete[i].Importance));
                    }
                }
            }
            catch (Exception myEx)
            {
                // A failed recount leaves the totals as they are; ErrorFlag still decides below.
                Logger(string.Format("{0}:Exception:{1}", MethodBase.GetCurrentMethod().Name, myEx.Message));
            }

            // clear the update reg 

            Logger(string.Format("{0}:Clear registry key SOFTWARE\\HP\\VALVARA Accelerator\\Settings\\Updates", MethodBase.GetCurrentMethod().Name));
            RegistryKey keyHP = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\HP\VALVARA Accelerator\Settings\Updates");

            Logger(string.Format("{0}:Clear registry key", MethodBase.GetCurrentMethod().Name));
            // These three values are zeroed whether or not the update succeeded.
            keyHP.SetValue("Important", 0);
            keyHP.SetValue("Optional", 0);
            keyHP.SetValue("Recommended", 0);

            if (!ErrorFlag)
            {
                RegistryKey keyHPCheck = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\HP\VALVARA Accelerator\Settings\Updates");
                // On success, this clears the failure marker that showErrorMessage or Cancel sets
                // to 1.
                keyHPCheck.SetValue("LastHPSAAnalysisResultFail", 0);

                if (iCriticalUpdateNumber > 0)
                {
                    //GA Tags for critical updates
                    GAUtil.SetCustomDimension(19, "Update");
                    GAUtil.SendEvent("UpdateRelaunch", "Critical", strPackageVersion, -1);// Critical
                }
                else if (iRecommendedUpdateNumber > 0)
                {
                    //GA Tags for recommended updates
                    GAUtil.SetCustomDimension(19, "Update");
                    GAUtil.SendEvent("UpdateRelaunch", "Recommended", strPackageVersion, -1);// Recommended
                }


                // Ends the analytics session before the window is hidden and the product started.
                GAUtil.SetEndSession(true);
                // launch the dashboard and close
                Logger(string.Format("{0}: Process.Start(\"VALVARA Accelerator\")", MethodBase.GetCurrentMethod().Name));
                Application.Current.MainWindow.Hide();
                this.ShowInTaskbar = false;
                // The window is hidden first, then the UI thread sleeps for 10 seconds before
                // starting the product. The window cannot process any events during that pause.
                Thread.Sleep(10 * 1000);
                // The product is started by file name alone, with no folder path.
                Process.Start("VALVARA Accelerator.exe");

                Logger(string.Format("{0}: this.close()", MethodBase.GetCurrentMethod().Name));
                Application.Current.Shutdown();

            } else {
                showErrorMessage();
            }

                Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Resets the window to the downloading view and reruns the same worker. The buttons can
        /// appear from progress 110 while the worker is still running, so a click at that time
        /// resets the view but starts no new run.
        /// </summary>
        private void tryagain_button1_Click(object sender, RoutedEventArgs e)
        {
            Logger(string.Format("{0}: start", MethodBase.GetCurrentMethod().Name));

            //Log GA Tags for user selection on tryagain button
            if (iCriticalUpdateNumber > 0)
            {
                //GA Tags for critical updates
                GAUtil.SetCustomDimension(19, "Update");
                // Sends the retry event for the category found in the failed run, with Critical
                // taking precedence.
                GAUtil.SendEvent("Notification", "TryAgain", "CriticalUpdateError", 0);// Critical
            }
            else if (iRecommendedUpdateNumber > 0)
            {
                //GA Tags for recommended updates
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Notification", "TryAgain", "RecommendedUpdateError", 0);// Recommended
            }

            //Change UI 
            this.Height = 128;

            //Get the bounds of the primary display.
            Rect workArea = SystemParameters.WorkArea;

            //Position the window in the lower-right corner.
            Left = workArea.Right - this.Width;
            // Shrinking back from 176 to 128 moves Top down by 48, so the bottom edge stays where
            // it was.
            Top = workArea.Bottom - this.Height;

            //Hide the buttons again while retrying
            cancel_button1.Visibility = Visibility.Hidden;
            tryagain_button1.Visibility = Visibility.Hidden;

            //Display download message
            UpdateTextContentTextBlock.Text = Resources["LangToasterDownloading"].ToString();

            // The run below starts only if the previous one has completed. The UI above is reset
            // either way.
            //start the background work
            if (!backgroundWorker.IsBusy) {
                Logger(string.Format("{0} Start BackgroundWorker.RunWorkerAsync", MethodBase.GetCurrentMethod().Name));
                backgroundWorker.RunWorkerAsync();
            }

                Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }

        /// <summary>
        /// Treats the failure as final. It sends the cancel and relaunch events for the category
        /// found, sets LastHPSAAnalysisResultFail to 1, and then relaunches the product the same
        /// way the close button does.
        /// </summary>
        private void cancel_button1_Click(object sender, RoutedEventArgs e)
        {
            //Log GA Tags for user selection on cancel button
            if (iCriticalUpdateNumber > 0)
            {
                //GA Tags for critical updates
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("Notification", "Cancel", "CriticalUpdateError", 0);// Critical

                //GA Tags for true restart for critical updates
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("UpdateRelaunch", "Critical", strPackageVersion, -1);// Critical
            }
            else if (iRecommendedUpdateNumber > 0)
            {
                //GA Tags for recommended updates
                 GAUtil.SetCustomDimension(19, "Update");
                 GAUtil.SendEvent("Notification", "Cancel", "RecommendedUpdateError", 0);// Recommended

                //GA Tags for true restart for recommended updates
                GAUtil.SetCustomDimension(19, "Update");
                GAUtil.SendEvent("UpdateRelaunch", "Recommended", strPackageVersion, -1);// Recommended
            }
            RegistryKey keyHP = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\HP\VALVARA Accelerator\Settings\Updates");
            // The failure marker stays 1 here because the product is relaunched without a
            // successful update.
            keyHP.SetValue("LastHPSAAnalysisResultFail", 1);


            LaunchDashboardAndCloseUpdater();
        }

        /// <summary>
        /// Shared by the close and Cancel buttons. Clearing bWaitForInstallComplete first lets a
        /// worker that is still waiting for the analysis leave its loop; Shutdown is then called
        /// without waiting for the worker to end.
        /// </summary>
        private void LaunchDashboardAndCloseUpdater()
        {
            Logger(string.Format("{0}: start", MethodBase.GetCurrentMethod().Name));

            Logger(string.Format("{0}: Process.Start(\"VALVARA Accelerator.exe\")", MethodBase.GetCurrentMethod().Name));
            bWaitForInstallComplete = false;

            GAUtil.SetEndSession(true);
          Application.Current.MainWindow.Hide();
          this.ShowInTaskbar = false;
          // As in RunWorkerCompleted, the hidden window blocks the UI thread for 10 seconds before
          // the product starts. ProgressChanged and RunWorkerCompleted cannot run during that
          // pause.
          Thread.Sleep(10 * 1000);
          Process.Start("VALVARA Accelerator.exe");

          Logger(string.Format("{0}: Application.Current.Shutdown()", MethodBase.GetCurrentMethod().Name));
          Application.Current.Shutdown();

            Logger(string.Format("{0}: end", MethodBase.GetCurrentMethod().Name));
        }
    }
}
