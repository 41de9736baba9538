/*
 * Fills the FAQ page when the control loads. It picks a UI language, using the Windows UI language
 * unless a "Lang" registry value overrides it. It then loads the matching RTF resource into a
 * static FlowDocument and splits its top-level blocks into questions and answers by font weight,
 * size and style. Parsed pairs go into faqDic, and one Faq control per pair is added to faqPanel,
 * but only when a bold italic note block was found; that note goes to faqNote. The dashboard
 * interface members mostly return fixed values, and show reports a page view to Google Analytics.
 */
using CruiserLocalization;
using DashboardInterface;
using GoogleAnalyticsUtility;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Runtime.InteropServices;
using System.Globalization;
using System.Windows.Threading;

namespace FAQs
{

    public partial class MainControl : System.Windows.Controls.UserControl, IDashboardInterface
    {
        /// <summary>
        /// Sends the analytics page view that show reports.
        /// </summary>
        private GABase GAUtil = new GABase();
        private GAEventCommandParam param = new GAEventCommandParam();
        /// <summary>
        /// Returns the user's Windows UI language ID, which CultureInfo turns into a culture name
        /// such as "en-US".
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        static extern ushort GetUserDefaultUILanguage();
        /// <summary>
        /// Errors from building the XAML go to a message box instead of propagating to the host.
        /// </summary>
        public MainControl()
        {
            try
            {
                InitializeComponent();

                // All content building waits for the Loaded event.
                this.Loaded += MainControl_Loaded;
            }
            catch (Exception exc)
            {                
                MessageBox.Show(exc.ToString(), "MainWindow()");
            }
        }

        private const string MODULE_NAME = "FAQs";
        /// <summary>
        /// Maps each question block to the answer blocks that follow it, filled in document order.
        /// </summary>
        Dictionary<Block, List<Block>> faqDic = new Dictionary<Block, List<Block>>();
        List<Block> faqQuests = new List<Block>();
        List<Block> faqAnswers = new List<Block>();
        /// <summary>
        /// Because this is static, every MainControl instance shares and reloads the same document.
        /// </summary>
        static FlowDocument document = new FlowDocument();

        private void MainControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Merges the module's localized resource dictionary before any content is built.
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage(MODULE_NAME));
            TextRange textrange = new TextRange(document.ContentStart, document.ContentEnd);            
            MemoryStream stream = null;
            string language = CultureInfo.GetCultureInfo(GetUserDefaultUILanguage()).Name;
            object langValue;
            // CreateSubKey opens the settings key, creating it if absent. GetValue yields null
            // when "Lang" is unset, so the Windows UI language stays in use.
            using (var key = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Settings"))
                langValue = key.GetValue("Lang");
            if (null != langValue)
            {
                language = langValue.ToString();
            }
            // Upper-casing makes the comparisons below case-insensitive; for example, "de-de" and
            // "de-DE" both become "DE-DE".
            language = language.ToUpper();
            // Maps cultures without their own FAQ resource to a close one: Hong Kong Chinese to
            // ZH-TW, Basque, Catalan and Galician to ES-ES, and the listed Serbian variants to
            // SR-LATN-CS.
            if ("ZH-HK" == language)
                language = "ZH-TW";
            else if ("EU-ES" == language || "CA-ES" == language || "GL-ES" == language)
                language = "ES-ES";
            else if ("SR-SP-CYRL" == language || "SR-SP-LATN" == language || "SR-CYRL-RS" == language || "SR-LATN-RS" == language || "SR-CYRL-BA" == language)
                language = "SR-LATN-CS";
            // Picks the RTF string resource for the language, and any name not listed, such as
            // "PT-BR", falls back to EN-US. The string becomes bytes because TextRange.Load reads
            // from a stream.
            if ("AR-SA" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_ar_SA));
            else if ("CS-CZ" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_cs_CZ));
            else if ("DA-DK" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_da_DK));
            else if ("DE-DE" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_de_DE));
            else if ("EL-GR" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_el_GR));
            else if ("EN-US" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_en_US));
            else if ("ES-ES" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_es_ES));
            else if ("FI-FI" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_fi_FI));
            else if ("FR-FR" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_fr_FR));
            else if ("HR-HR" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_hr_HR));
            else if ("IT-IT" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_it_IT));
            else if ("JA-JP" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_ja_JP));
            else if ("KO-KR" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_ko_KR));
            else if ("LT-LT" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_lt_LT));
            else if ("LV-LV" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_lv_LV));
            else if ("NB-NO" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_nb_NO));
            else if ("NL-NL" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_nl_NL));
            else if ("PL-PL" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_pl_PL));
            else if ("PT-PT" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_pt_PT));
            else if ("RU-RU" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_ru_RU));
            else if ("SK-SK" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_sk_SK));
            else if ("SL-SI" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_sl_SI));
            else if ("SR-LATN-CS" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_sr_Latn_CS));
            else if ("SV-SE" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_sv_SE));
            else if ("ZH-CN" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_zh_CN));
            else if ("ZH-TW" == language)
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_zh_TW));
            else
                stream = new MemoryStream(Encoding.Default.GetBytes(Properties.Resources.OA_FAQs_08152017_en_US));
            try
            {
                // Replaces the static document's whole content with the parsed RTF, since the
                // range spans it from start to end.
                textrange.Load(stream, System.Windows.DataFormats.Rtf);
                // q is the pending question, a holds its answers so far, and note is the last bold
                // italic block seen.
                Block q = null;
                List<Block> a = new List<Block>();
                Block note = null;
                foreach (Block b in document.Blocks)
                {                    
                    TextRange tr = new TextRange(b.ContentStart, b.ContentEnd);
                    // Bold blocks larger than 18 are neither questions nor answers, so bigger bold
                    // headings are dropped.
                    if (b.FontWeight == FontWeights.Bold)
                    {
                        if (b.FontSize <= 18)
                        {
                            // A note block also becomes the pending question just below, so if
                            // non-bold blocks follow it, it is stored as a question too.
                            if (b.FontStyle == FontStyles.Italic)
                                note = b;                             
                            // A question is stored only once it has answers. A bold block followed
                            // directly by another bold block is replaced and lost.
                            if ((q != null) && a.Count > 0)
                            {
                                faqDic.Add(q, a);
                                q = null;
                                // A fresh list is needed because faqDic keeps a reference to the
                                // old one.
                                a = new List<Block>();                                
                            }                                
                            q = b;
                        }
                    }
                    else if(tr.Text != " ")
                    {                                                          
                            a.Add(b);                        
                    }
                }  
                // The last question has no bold block after it to store it.
                if ((q != null) && a.Count > 0)
                    faqDic.Add(q, a);
                // Without a note block, nothing is shown even if pairs were parsed.
                if(note != null)
                {
                    // Emptying the note's parent collection detaches every top-level block from
                    // the source document, because a block can have only one parent. faqDic still
                    // holds the question and answer blocks for reuse below.
                    note.SiblingBlocks.Clear();
                    faqNote.Document.Blocks.Add(note);

                    // Numbers the questions from 1 in the order faqDic yields its pairs.
                    int faqNumber = 1;
                    foreach (var b in faqDic)
                    {
                        Faq f = new Faq();
                        // Empties the collection holding the Faq's existing question block before
                        // the parsed block takes its place.
                        f.Question.SiblingBlocks.Clear();
                        f.Question = b.Key;
                        // Questions get Gotham at size 18 and answers Gotham Light, whatever fonts
                        // the RTF used.
                        f.Question.FontFamily = new System.Windows.Media.FontFamily("Gotham");
                        f.Question.FontSize = 18;
                        f.FaqID = faqNumber.ToString();
                        // Does the same for the Faq's first existing answer block, then the parsed
                        // list replaces the answers.
                        f.Answer.FirstOrDefault().SiblingBlocks.Clear();
                        f.Answer = b.Value;
                        foreach (var ans in f.Answer)
                        {
                            ans.FontFamily = new System.Windows.Media.FontFamily("Gotham Light");
                        }
                        faqPanel.Children.Add(f);
                        faqNumber++;
                    }
                }
            }
            catch (Exception exc)
            {
                // A load or parse failure only shows its message, and any Faq controls already
                // added stay on the panel.
                MessageBox.Show(exc.Message);
            }                    
        }
        private void Hyperlink_MouseLeftButtonDown(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Opens the hyperlink's target URI with the shell's default handler.
            System.Diagnostics.Process.Start(((System.Windows.Documents.Hyperlink)sender).NavigateUri.ToString());
        }

        #region interface IDashboardInterface
        public string interfaceVersion
        {
            get
            {
                return (InterfaceInfo.INTERFACE_VERSION);
            }
        }
        public void initialize()
        {
        }
        public void uninitialize()
        {
        }
        public int show()
        {
            // Reports a page view named "/FAQs" each time the dashboard shows the module.
            GAUtil.SendView("/" + MODULE_NAME);
            return 0;
        }

        /// <summary>
        /// Hiding needs no work and returns 0, as show does.
        /// </summary>
        public int hide()
        {
            return 0;
        }

        /// <summary>
        /// The module reports itself as supported on every platform.
        /// </summary>
        public bool isPlatformSupported()
        {
            return (true);
        }

        public System.Windows.Media.Imaging.BitmapImage getModuleLogoImage()
        {
            // Loads the logo from the FAQs assembly's resources through an absolute pack URI.
            return (new System.Windows.Media.Imaging.BitmapImage(new System.Uri(@"pack://application:,,,/FAQs;component/FAQs.png", UriKind.Absolute)));
        }

        public System.Windows.Media.Imaging.BitmapImage getModuleLogoImage2()
        {
            // No second logo is provided.
            return null;
        }
        public void ApplyProfile(string strProfileName)
        {
        }        
        public string moduleName
        {
            get
            {
                return (MODULE_NAME);
            }
        }
        #endregion
    }
}
