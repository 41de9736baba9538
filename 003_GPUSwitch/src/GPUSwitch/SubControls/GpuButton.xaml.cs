/*
 * A WPF tile that shows one GPU and lets the user pick it. The constructor reads the GPU's Desc
 * and Type to choose between a warning (with the button disabled) and a plain description, and
 * sets the picture and location label. Mouse enter and leave play hover storyboards on the inner
 * button. Highlight and Unhighlight switch the selected look and keep the flag that stops hover
 * effects and hides clicks while the tile is selected.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media;
using GoogleAnalyticsUtility;

namespace GPUSwitch.SubControls
{
    /// <summary>
    /// GpuButton.xaml 的交互逻辑
    /// </summary>
    public partial class GpuButton : UserControl
    {
        /// <summary>
        /// GPU record given to the constructor. Its Desc and Type drive the layout, and it is
        /// returned by gpuName and gpuInfo.
        /// </summary>
        private GPU _gpuInfo { get; set; }
        /// <summary>
        /// Fade storyboard from the FadeEffect resource. Highlight begins it and Unhighlight stops
        /// it.
        /// </summary>
        Storyboard sbReady;
        /// <summary>
        /// Selection flag, changed only by Highlight and Unhighlight. It gates the hover animation
        /// and the Click event.
        /// </summary>
        bool _isHighlighted;
        private GoogleAnalyticsUtility.GAEventCommandParam param = new GAEventCommandParam();
        private static GoogleAnalyticsUtility.GABase GAUtil = new GoogleAnalyticsUtility.GABase();
        /// <summary>
        /// Opaque grey (A 255, R/G/B 117) for description and location text while not selected. It
        /// is static, so every instance shares one brush.
        /// </summary>
        private static Brush unhighlightColor = new SolidColorBrush(Color.FromArgb(255, 117, 117, 117));
        
        /// <summary>
        /// gpuInfo must not be null, because its Desc is read at once. If Desc is null, no branch
        /// runs, so the warning, description, picture and label keep their XAML defaults.
        /// </summary>
        public GpuButton(GPU gpuInfo)
        {
            InitializeComponent();

            // The dictionary must be merged before the lookups below. Each one calls ToString on
            // the lookup result, so a missing key would throw.
            this.Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("GPUSwitch"));
            sbReady = this.FindResource("FadeEffect") as Storyboard;
            // The fade storyboard is a shared resource, so it is bound to _applyText once here.
            // Highlight and Unhighlight both rely on that binding.
            Storyboard.SetTarget(sbReady, _applyText);
            _gpuInfo = gpuInfo;

            this.MouseEnter += new System.Windows.Input.MouseEventHandler(GpuButton_MouseEnter);
            this.MouseLeave += new System.Windows.Input.MouseEventHandler(GpuButton_MouseLeave);

            if (null != gpuInfo.Desc)
            {
                // Here the button is disabled and the description is hidden. The warning text is
                // set only for EGPU or DGPU; any other Type keeps the XAML text.
                if("none" == gpuInfo.Desc)
                {
                    _gpuBotton.IsEnabled = false;
                    _gpuWarningImg.Visibility = Visibility.Visible;
                    _gpuWarningText.Visibility = Visibility.Visible;
                    _gpuDesc.Visibility = Visibility.Collapsed;
                    if ("EGPU" == gpuInfo.Type)
                    {
                        _gpuWarningText.Text = string.Format("{0}\n{1}", this.Resources["LangGSMsgCantDetecteEGPU"].ToString(), this.Resources["LangGSMsgPleaseTryagain"].ToString());
                    }
                    if ("DGPU" == gpuInfo.Type)
                    {
                        _gpuWarningText.Text = string.Format("{0}\n{1}", this.Resources["LangGSDisconnectOA"].ToString(), this.Resources["LangGSMsgPleaseTryagain"].ToString());
                    }
                }
                else if(gpuInfo.Desc.Contains("Microsoft"))
                {
                    _gpuWarningText.Text = string.Format("{0}\n{1}", this.Resources["LangGSMsgUsedInboxDriver"].ToString(), this.Resources["LangGSMsgReinstall"].ToString());
                    _gpuBotton.IsEnabled = false;
                    _gpuWarningImg.Visibility = Visibility.Visible;
                    _gpuWarningText.Visibility = Visibility.Visible;
                    _gpuDesc.Visibility = Visibility.Collapsed;
                }
                else if(gpuInfo.Type == "UMA")
                {
                    _gpuWarningText.Text = string.Format("{0}", this.Resources["LangGSDisconnectOA"].ToString());
                    _gpuBotton.IsEnabled = false;
                    _gpuWarningImg.Visibility = Visibility.Visible;
                    _gpuWarningText.Visibility = Visibility.Visible;
                    _gpuDesc.Visibility = Visibility.Visible;

                    _gpuDesc.Text = gpuInfo.Desc;
                }
                else
                {
                    _gpuWarningImg.Visibility = Visibility.Collapsed;
                    _gpuWarningText.Visibility = Visibility.Collapsed;
                    _gpuDesc.Visibility = Visibility.Visible;

                    _gpuDesc.Text = gpuInfo.Desc;
                }

                // The picture and label are chosen apart from the warning branches. Types other
                // than DGPU, UMA and EGPU keep the XAML defaults.
                if (gpuInfo.Type == "DGPU" || gpuInfo.Type == "UMA")
                {
                    _stateImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/GpuSwitch;component/images/laptop.png", UriKind.Absolute));
                    _gpuLocate.Text = this.Resources["LangGSMyPC"].ToString();
                }
                if("EGPU" == gpuInfo.Type)
                {
                    _stateImage.Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(@"pack://application:,,,/GpuSwitch;component/images/valvara.png", UriKind.Absolute));
                    _gpuLocate.Text = "VALVARA Accelerator";
                }
            }
        }

        /// <summary>
        /// Unlike MouseEnter, this runs even while highlighted.
        /// </summary>
        private void GpuButton_MouseLeave(object sender, MouseEventArgs e)
        {
            //开始动画
            Storyboard s = _gpuBotton.FindResource("MouseLeave") as Storyboard;

            // The target is set on each call before Begin, because the storyboard is looked up
            // from the button's resources every time.
            Storyboard.SetTarget(s, _gpuBotton);
            s.Begin();

            this.Cursor = Cursors.Arrow;  
        }

        private void GpuButton_MouseEnter(object sender, MouseEventArgs e)
        {
            // While highlighted, hover shows no animation and the cursor is left unchanged.
            if (!isHighlighted)
            {
                //开始动画
                Storyboard s = _gpuBotton.FindResource("MouseOver") as Storyboard;

                Storyboard.SetTarget(s, _gpuBotton);
                s.Begin();
                this.Cursor = Cursors.Hand;               
            }
        }

        /// <summary>
        /// This resets without checking the flag, so calling it on an unselected tile is harmless.
        /// After Stop, _applyText opacity is set to 0 so the apply text stays hidden.
        /// </summary>
        public void Unhighlight()
        {
            //取消动画
            sbReady.Stop();
            _applyText.Opacity = 0;
            _gpuDesc.Foreground = unhighlightColor;
            _gpuLocate.Foreground = unhighlightColor;

            //取消遮罩
            _selectedEffect.Opacity = 0;
            _isHighlighted = false;
        }

        public bool isHighlighted
        {
            get
            {
                return _isHighlighted;
            }
        }
        /// <summary>
        /// If already highlighted, nothing happens, so the fade is not started again.
        /// </summary>
        public void Highlight()
        {
            if (!isHighlighted) 
            {
                //开始动画
                sbReady.Begin();

                _gpuDesc.Foreground = Brushes.White;
                _gpuLocate.Foreground = Brushes.White;

                //添加遮罩
                _selectedEffect.Opacity = 100;
                _isHighlighted = true;
            }
        }

        public string gpuName
        {
            get
            {
                return _gpuInfo.Desc;
            }
        }

        public GPU gpuInfo
        {
            get
            {
                return _gpuInfo;
            }
        }

        private void UserControl_MouseEnter(object sender, MouseEventArgs e)
        {
           
        }

        private void UserControl_MouseMove(object sender, MouseEventArgs e)
        {
          
        }

        private void _gpuLocate_MouseEnter(object sender, MouseEventArgs e)
        {
            e.Handled = true;
        }

        /// <summary>
        /// Handling the tunnelling preview keeps ordinary MouseDown handlers along the route from
        /// seeing presses on the location text.
        /// </summary>
        private void _gpuLocate_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
        }

        private void _gpuLocate_PreviewMouseMove(object sender, MouseEventArgs e)
        {
           
        }

        private void _gpuLocate_GotFocus(object sender, RoutedEventArgs e)
        {
            e.Handled = true;
        }

        public event System.Windows.RoutedEventHandler Click;

        /// <summary>
        /// Clicks on a highlighted tile are dropped. Otherwise Click is raised with this control as
        /// sender and the original event args.
        /// </summary>
        private void _gpuBotton_Click(object sender, RoutedEventArgs e)
        {
            if(isHighlighted)
            {
                return;
            }
            if(Click != null)
            {
                Click(this, e);
            }
        }
    }
}
