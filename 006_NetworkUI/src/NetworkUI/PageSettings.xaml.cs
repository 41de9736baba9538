/*
 * Lets the user set dual force values for two adapters and send them to the service. On load it
 * requests the current settings and adapters, then polls the dual force state every second with a
 * timer kept in its own field and in the class's static dispatcherTimer; unloading stops that
 * timer.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetworkUI.PipeClient;

namespace NetworkUI
{
    /// <summary>
    /// The choice of adapters when two are connected (dual force).
    /// </summary>
    public partial class PageSettings : Page
    {
        public static DispatcherTimer dispatcherTimer;
        private DispatcherTimer timer;
        private readonly NetworkPipeClient pipeClient;

        public PageSettings(NetworkPipeClient pipeClient, ILayoutMode layoutMode)
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("NetworkUI"));
            this.pipeClient = pipeClient;
        }

        /// <summary>
        /// Asks the service for its adapters and dual force setting, then for the state every
        /// second while shown.
        /// </summary>
        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            pipeClient.InitDualforce();
            pipeClient.GetAdapter();
            timer = dispatcherTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            timer.Tick += delegate { pipeClient.DualforceState(); };
            timer.Start();
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            // The static is cleared only while it still refers to this page's timer.
            if (dispatcherTimer == timer)
            {
                dispatcherTimer = null;
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            int value;
            // Boxes are read as adapter 1 download, adapter 1 upload, adapter 2 download, adapter
            // 2 upload; text that is not an integer, such as an empty box, is sent as 0.
            int[] arr = new[] { adapter1Download, adapter1Upload, adapter2Download, adapter2Upload }.Select(box => int.TryParse(box.Text, out value) ? value : 0).ToArray();
            pipeClient.SetDualforce(arr);
        }
    }
}
