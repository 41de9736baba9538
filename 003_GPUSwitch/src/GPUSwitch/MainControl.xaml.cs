/*
 * Hosts a PageGPU inside a frame and exposes it to a dashboard through IDashboardInterface. On
 * first load it merges localized resources and creates the page. When the frame finishes loading,
 * it routes the page's events to the dashboard callback and to its own switch and error handlers.
 * A switch request either shows a confirmation overlay or, when "don't remind" is checked, goes
 * straight to Continue, which passes the stored GPU name back to the page. Popup actions, views
 * and the privacy overlay report analytics events. The privacy overlay shows an RTF notice chosen
 * by UI language.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Navigation;
using Microsoft.Win32;
using DashboardInterface;
using System.Globalization;
using GPUSwitch.Managers;
using CruiserLocalization;



namespace GPUSwitch
{
    public partial class MainControl : UserControl, IDashboardInterface, IDashboardEvent
    {
        #region  static member variable
        /// <summary>
        /// Static, so it is shared by every instance: once any instance has loaded, later instances
        /// skip the loading setup.
        /// </summary>
        private static bool bWindowIsLoaded = false;
        /// <summary>
        /// Static and set only through `theEvent`. A null value means Cancel does not notify the
        /// dashboard, and `+=` in PageFrame_LoadCompleted subscribes nothing.
        /// </summary>
        private static EventHandler DashboardNotifyEvent = null;
        /// <summary>
        /// Carries the requested GPU name from SwitchEventNotification to ContinueButton_Click,
        /// which reads this field and ignores its own sender.
        /// </summary>
        private static String switchGpuName;

        /// <summary>
        /// The returned language ID is passed to CultureInfo.GetCultureInfo to get the default
        /// privacy-notice language.
        /// </summary>
        [DllImport("kernel32.dll")]
        private static extern ushort GetUserDefaultUILanguage();

        #endregion

        #region GA tag 
        private GoogleAnalyticsUtility.GABase GAUtil = new GoogleAnalyticsUtility.GABase();
        private GoogleAnalyticsUtility.GAEventCommandParam param = new GoogleAnalyticsUtility.GAEventCommandParam();
        #endregion


        #region constructor function
        public MainControl()
        {
            // Errors during InitializeComponent are shown in a message box instead of propagating
            // to the dashboard host.
            try
            {
                InitializeComponent();
                Loaded += MainControl_Loaded;
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString(), "MainWindow()");
            }

        }
        #endregion

        #region window related event implementation

        void MainControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (bWindowIsLoaded == true)
                return;

            // The merged dictionary supplies the "LangGS..." keys that GpuErrorEventNotification
            // looks up later.
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("GPUSwitch"));
            this.PageFrame.Content = new PageGPU();

            var regionInfo = new RegionInfo(CultureInfo.CurrentCulture.Name);

            // For these three region codes, the analytics text and the policy link are hidden.
            if (regionInfo.TwoLetterISORegionName == "DE" || regionInfo.TwoLetterISORegionName == "KR" || regionInfo.TwoLetterISORegionName == "CN")
            {
                txtGA.Visibility = System.Windows.Visibility.Hidden;
                txtPolicy.Visibility = System.Windows.Visibility.Hidden;
            }

            bWindowIsLoaded = true;
        }

        #endregion

        #region IDashboardInterface implementation

        /// <summary>
        /// Write-only: the dashboard hands over its callback here, and it is stored in the static
        /// field.
        /// </summary>
        public EventHandler theEvent
        {
            set
            {
                DashboardNotifyEvent = value;
            }
        }

        public string interfaceVersion
        {
            get { return InterfaceInfo.INTERFACE_VERSION; }
        }


        public void initialize()
        {
            
        }

        public void uninitialize()
        {
           
        }

        /// <summary>
        /// Resets custom dimensions 2–4 to "None" and then overrides them only when the registry
        /// value splits into exactly three comma-separated names. For example, "A,B,C" sets 2=A,
        /// 3=B and 4=C, while "A,B" leaves all three as "None". CreateSubKey opens the key,
        /// creating it if it is absent.
        /// </summary>
        public int show()
        {
            GAUtil.SetCustomDimension(2, "None");
            GAUtil.SetCustomDimension(3, "None");
            GAUtil.SetCustomDimension(4, "None");

            var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\GPU Switcher");
            var name = key.GetValue("gpusName");
            if (name != null)
            {
                var names = name.ToString().Split(',');
                if (names.Length == 3)
                {
                    GAUtil.SetCustomDimension(2, names[0]);
                    GAUtil.SetCustomDimension(3, names[1]);
                    GAUtil.SetCustomDimension(4, names[2]);
                }
            }
            key.Close();
            key.Dispose();
            GAUtil.SendView("/GraphicsSwitcher");
            return 0;
        }

        public int hide()
        {
            return 0;
        }

        public bool isPlatformSupported()
        {
            return true;
        }

        public System.Windows.Media.Imaging.BitmapImage getModuleLogoImage()
        {

            return new System.Windows.Media.Imaging.BitmapImage(new Uri("pack://application:,,,/GPUSwitch;component/SETTING.png"));
        }

        public System.Windows.Media.Imaging.BitmapImage getModuleLogoImage2()
        {
            return null;
        }

        public void ApplyProfile(string strProfileName)
        {

        }

        public string moduleName
        {
            get { return "GraphicsSwitcher"; }
        }




        #endregion

       

        private void button_Click(Object sender, RoutedEventArgs e)
        {
            var curPath = System.IO.Path.GetDirectoryName(
            System.Reflection.Assembly.GetEntryAssembly().Location);
            ApplyProfile("a");
        }

        /// <summary>
        /// The GPU name comes from the static field rather than from the sender. This lets the same
        /// handler run from the button and from the dispatcher call in SwitchEventNotification.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("Popup", "Continue", "SwtichGraphicsCardWarning", 1);
            (PageFrame.Content as PageGPU).TriggerGPUSwitch(switchGpuName);
            _ConfirmLayout.Visibility = System.Windows.Visibility.Hidden;
        }

        private void CheckBox_Checked(object sender, RoutedEventArgs e)
        {
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("Popup", "NoReminderChecked", "SwtichGraphicsCardWarning", 1);
            // Stores the checkbox state in ConfigManager, which PageFrame_LoadCompleted reads back
            // to restore the checkbox and decide whether to hook SwitchEvent.
            ConfigManager.DontRemindSetting = _dontRemindCheckbox.IsChecked.Value;
           
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("Popup", "Cancel", "SwtichGraphicsCardWarning", 1);
            _ConfirmLayout.Visibility = System.Windows.Visibility.Hidden;

            // The callback is wrapped as a RoutedEventHandler so the dispatcher can invoke it
            // later with a null sender and null arguments.
            if (DashboardNotifyEvent != null)
            {
                
                this.Dispatcher.BeginInvoke(
                    new RoutedEventHandler(DashboardNotifyEvent), null, null);
            }
        }

        /// <summary>
        /// The sender is expected to be the GPU name as a string. With "don't remind" checked, the
        /// switch is queued on the dispatcher without showing the overlay; otherwise the overlay
        /// waits for Continue or Cancel.
        /// </summary>
        private void SwitchEventNotification(object sender, EventArgs e)
        {
            switchGpuName = sender as string;
            if (_dontRemindCheckbox.IsChecked == true)
            {
                this.Dispatcher.BeginInvoke(
                    new RoutedEventHandler(ContinueButton_Click), switchGpuName, null);
                return ;
            }

            _ConfirmLayout.Visibility = System.Windows.Visibility.Visible;
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("Popup", "Popup", "SwtichGraphicsCardWarning", 1);
        }

        /// <summary>
        /// The sender carries an error code as a string. "0" hides the error overlay; any other
        /// value is substituted for the "00" placeholder in the localized code message. For
        /// example, "43" makes "...00..." read "...43...", shown under the general device-error
        /// line.
        /// </summary>
        private void GpuErrorEventNotification(object sender, EventArgs e)
        {
            var errorMessage = sender as string;
            if (errorMessage == "0")
            {
                _GpuErrorLayout.Visibility = Visibility.Hidden;
            }
            else
            {
                var warningMessage = Resources["LangGSMsgDeviceError"].ToString();
                String warningCodeMessage = Resources["LangGSMsgDeviceErrorCode"].ToString();
                warningCodeMessage = warningCodeMessage.Replace("00", errorMessage);
                _gpuWarningText.Text = string.Format("{0}\n{1}", warningMessage ,warningCodeMessage );
                _GpuErrorLayout.Visibility = Visibility.Visible;
            }
        }
        /// <summary>
        /// Runs whenever the frame finishes loading. SwitchEvent is cleared first and reassigned
        /// only when "don't remind" is off, so with the setting on, the page gets no switch handler
        /// from here. The TB3 and analytics events go straight to the dashboard callback.
        /// </summary>
        private void PageFrame_LoadCompleted(object sender, NavigationEventArgs e)
        {
            _dontRemindCheckbox.IsChecked = ConfigManager.DontRemindSetting;
            var pageGPU= this.PageFrame.Content as PageGPU;
            pageGPU.SwitchEvent = null;
            pageGPU.TB3InEvent += DashboardNotifyEvent;
            pageGPU.TB3OutEvent += DashboardNotifyEvent;
            pageGPU.GaEvent += DashboardNotifyEvent;
            pageGPU.GpuErrorNotify = GpuErrorEventNotification;
            if (!ConfigManager.DontRemindSetting)
            {
                pageGPU.SwitchEvent = SwitchEventNotification;
            }
        }

        /// <summary>
        /// Opens the Settings key, creating it if absent, and returns the ActiveModuleName value as
        /// text, or null when the value does not exist.
        /// </summary>
        private String ActiveModuleName
        {
            get
            {
                var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\Settings");
                var name = key.GetValue("ActiveModuleName");
                key.Close();
                if (name != null)
                {
                    return name.ToString();
                }

                return null;
            }
        }

        private void Hyperlink_Click(object sender, RoutedEventArgs e)
        {
            // Failures to log the event or start the browser are swallowed silently.
            try
            {
                GAUtil.SendEvent("Privacy", "StatementRead", "HPPrivacyNotice", 1);
                System.Diagnostics.Process.Start("https://privacy.example/ww-privacy.html");
            }
            catch
            {
                
            }
        }

        /// <summary>
        /// Shows the privacy overlay and fills it with a localized RTF notice. Any exception is
        /// reported in a message box.
        /// </summary>
        private void DataCollectionLink_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                canEula.Visibility = System.Windows.Visibility.Visible;



                MemoryStream stream = null;
                // The default language comes from the user's UI language and is overridden by the
                // "Lang" registry value when that value exists.
                string lang = System.Globalization.CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name;

                var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey("SOFTWARE\\IXVEVO\\VALVARA Accelerator\\Settings");
                var name = key.GetValue("Lang");
                if (name != null)
                {
                    lang = name.ToString();
                }
                // Upper-casing makes the comparisons below case-insensitive. Aliases are then
                // folded into languages that have a notice: "zh-hk" becomes "ZH-HK" and then
                // "ZH-TW"; "ca-ES" becomes "ES-ES".
                lang = lang.ToUpper();
                if (lang == "ZH-HK")
                {
                    lang = "ZH-TW";
                }
                else if (lang == "EU-ES" || lang == "CA-ES" || lang == "GL-ES")
                {
                    lang = "ES-ES";
                }
                else if (lang == "SR-SP-CYRL" || lang == "SR-SP-LATN" || lang == "SR-CYRL-RS" || lang == "SR-LATN-RS" || lang == "SR-CYRL-BA")
                {
                    lang = "SR-LATN-CS";
                }
                // Each known code selects its RTF resource; any code not listed falls through to
                // the en-US notice.
                if (lang == "AR-SA")
                {
                    // The resource string is turned into bytes with the system default code page
                    // before it is parsed as RTF.
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_ar_SA));
                }
                else if (lang == "CS-CZ")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_cs_CZ));
                }
                else if (lang == "DA-DK")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_da_DK));
                }
                else if (lang == "DE-DE")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_de_DE));
                }
                else if (lang == "EL-GR")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_el_GR));
                }
                else if (lang == "EN-US")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_en_US));
                }
                else if (lang == "ES-ES")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_es_ES));
                }
                else if (lang == "FI-FI")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_fi_FI));
                }
                else if (lang == "FR-FR")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_fr_FR));
                }
                else if (lang == "HR-HR")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_hr_HR));
                }
                else if (lang == "IT-IT")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_it_IT));
                }
                else if (lang == "JA-JP")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_ja_JP));
                }
                else if (lang == "KO-KR")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_ko_KR));
                }
                else if (lang == "LT-LT")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_lt_LT));
                }
                else if (lang == "LV-LV")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_lv_LV));
                }
                else if (lang == "NB-NO")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_nb_NO));
                }
                else if (lang == "NL-NL")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_nl_NL));
                }
                else if (lang == "PL-PL")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_pl_PL));
                }
                else if (lang == "PT-PT")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_pt_PT));
                }
                else if (lang == "RU-RU")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_ru_RU));
                }
                else if (lang == "SK-SK")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_sk_SK));
                }
                else if (lang == "SL-SI")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_sl_SI));
                }
                else if (lang == "SR-LATN-CS")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_sr_Latn_CS));
                }
                else if (lang == "SV-SE")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_sv_SE));
                }
                else if (lang == "ZH-CN")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_zh_CN));
                }
                else if (lang == "ZH-TW")
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_zh_TW));
                }
                else
                {
                    stream = new MemoryStream(System.Text.Encoding.Default.GetBytes(Properties.Resources.GA_Privacy_Notice_updated_02132017_en_US));
                }

                // Loading into the current selection replaces that selection with the parsed RTF;
                // SelectAll then selects the whole loaded text.
                richTextBoxEULA.Selection.Load(stream, System.Windows.Forms.DataFormats.Rtf);
                richTextBoxEULA.SelectAll();
                GAUtil.SendEvent("Privacy", "StatementRead", "GoogleAnalytics", 1);


            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.ToString());
            }

        }

        /// <summary>
        /// Closes the privacy overlay, reports the data-collection view and the "Got it" event, and
        /// then reports the main view again.
        /// </summary>
        private void btnEula_Click(object sender, RoutedEventArgs e)
        {
            #region eula
            canEula.Visibility = System.Windows.Visibility.Hidden;
            GAUtil.SendView("/DataCollection");
            GAUtil.SetCustomDimension(19, "GraphicsSwitcher");
            GAUtil.SendEvent("GraphicsSwitcher", "GotItClicked", "/DataCollection", 1);
            GAUtil.SendView("/GraphicsSwitcher");
         #endregion
        }
    }

    /// <summary>
    /// A hyperlink whose read-only IsClicked property becomes true on click and returns to false
    /// when the link is unloaded.
    /// </summary>
    public class MyHyperLink : Hyperlink
    {
        /// <summary>
        /// The key is private, so only this class can set IsClicked; outside code sees the public
        /// read-only property.
        /// </summary>
        static readonly DependencyPropertyKey IsClickedPropertyKey =
                DependencyProperty.RegisterReadOnly("IsClicked",
                    typeof(bool), typeof(MyHyperLink),
                    new UIPropertyMetadata(false));

        public static readonly DependencyProperty IsClickedProperty =
                  IsClickedPropertyKey.DependencyProperty;

        public bool IsClicked
        {
            get
            {
                return (bool)GetValue(IsClickedProperty);
            }
        }

        public MyHyperLink()
        {
            // Resetting on Unloaded means a reloaded link starts out unclicked.
            Unloaded += delegate
            {
                SetValue(IsClickedPropertyKey, false);
            };
        }

        protected override void OnClick()
        {
            // The flag is set before the base click handling runs, so handlers invoked by the
            // click already see IsClicked as true.
            SetValue(IsClickedPropertyKey, true);
            base.OnClick();
        }
    }


}
