/*
 * Shows the Off/Auto choice and the live application list, and holds the helpers PageCustom
 * shares. ChangeMode saves the chosen mode, sends it to the service and navigates to a new page
 * for it. StartRefresh returns a running timer that moves received traffic records into a list
 * control each second. On Loaded each page keeps that timer in its own field and in the class's
 * static dispatcherTimer, and stops it on Unloaded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Microsoft.Win32;
using NetworkUI.PipeClient;

namespace NetworkUI
{
    /// <summary>
    /// Off and Auto modes: the mode choice and the applications with their traffic.
    /// </summary>
    public partial class PageOffAuto : Page
    {
        public static DispatcherTimer dispatcherTimer;
        private DispatcherTimer timer;
        private readonly NetworkPipeClient pipeClient;
        private readonly ILayoutMode layoutMode;

        public PageOffAuto(NetworkPipeClient pipeClient, bool off, ILayoutMode layoutMode)
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("NetworkUI"));
            this.pipeClient = pipeClient;
            this.layoutMode = layoutMode;
            rdoOff.IsChecked = off;
            rdoAuto.IsChecked = !off;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            timer = dispatcherTimer = StartRefresh(appList);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            // Only a static still pointing at this page's timer is cleared, so another instance's
            // timer stays reachable.
            if (dispatcherTimer == timer)
            {
                dispatcherTimer = null;
            }
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            ChangeMode(this, pipeClient, layoutMode, Convert.ToInt32(((FrameworkElement)sender).Tag));
        }

        /// <summary>
        /// Stores the mode, sends it to the service and shows its page: 0 Off, 1 Auto, 2 Custom.
        /// </summary>
        internal static void ChangeMode(Page page, NetworkPipeClient pipeClient, ILayoutMode layoutMode, int mode)
        {
            Registry.CurrentUser.CreateSubKey(@"SOFTWARE\IXVEVO\VALVARA Accelerator\Network").SetValue("Mode", mode, RegistryValueKind.DWord);
            pipeClient.SetMode(mode);
            // Any mode other than 2 gives a new PageOffAuto, with Off checked only for 0, so mode
            // 1 yields PageOffAuto with off false.
            page.NavigationService.Navigate(mode == 2 ? (Page)new PageCustom(pipeClient, layoutMode) : new PageOffAuto(pipeClient, mode == 0, layoutMode));
        }

        /// <summary>
        /// Every second, shows the applications reported since the last tick (the latest record of
        /// each order), busiest first.
        /// </summary>
        internal static DispatcherTimer StartRefresh(ItemsControl list)
        {
            var refresh = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
            refresh.Tick += delegate
            {
                // Swapping in an empty list hands this tick only the records added since the last
                // one.
                List<AppTraffic> received = Interlocked.Exchange(ref MainControl._appTrafficList, new List<AppTraffic>());
                // On a tick with no records, the list keeps showing the previous set.
                if (received.Count > 0)
                {
                    // For example, two records of order 5 with totals 10 then 30 show as one row
                    // with 30.
                    list.ItemsSource = received.GroupBy(x => x.ItemOrder).Select(g => g.Last()).OrderByDescending(x => x.ItemTotalBandwidth).ToList();
                }
            };
            refresh.Start();
            return refresh;
        }
    }
}
