/*
 * Shows the application list in Custom mode and turns the user's edits into service commands: a
 * changed priority or a toggled block box sends that row's ItemOrder with the new value over the
 * pipe client. While loaded it runs PageOffAuto's one-second refresh on appList, and mode buttons
 * go through PageOffAuto.ChangeMode, which replaces this page.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using NetworkUI.PipeClient;

namespace NetworkUI
{
    /// <summary>
    /// Custom mode: each application's priority and whether it is blocked, set by the user.
    /// </summary>
    public partial class PageCustom : Page
    {
        public static DispatcherTimer dispatcherTimer;
        private DispatcherTimer timer;
        private readonly NetworkPipeClient pipeClient;
        private readonly ILayoutMode layoutMode;

        public PageCustom(NetworkPipeClient pipeClient, ILayoutMode layoutMode)
        {
            InitializeComponent();
            Resources.MergedDictionaries.Add(CruiserLocalization.CruiserLocalization.Loadlanguage("NetworkUI"));
            this.pipeClient = pipeClient;
            this.layoutMode = layoutMode;
        }

        private void Page_Loaded(object sender, RoutedEventArgs e)
        {
            timer = dispatcherTimer = PageOffAuto.StartRefresh(appList);
        }

        private void Page_Unloaded(object sender, RoutedEventArgs e)
        {
            timer.Stop();
            // Clears the shared static only if it still holds this page's timer, so a timer stored
            // by another instance is left in place.
            if (dispatcherTimer == timer)
            {
                dispatcherTimer = null;
            }
        }

        private void Mode_Click(object sender, RoutedEventArgs e)
        {
            PageOffAuto.ChangeMode(this, pipeClient, layoutMode, Convert.ToInt32(((FrameworkElement)sender).Tag));
        }

        private void Priority_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The first selection comes from the record itself, not from the user.
            if (e.RemovedItems.Count > 0)
            {
                var box = (ComboBox)sender;
                // The selected index itself is sent as the priority level.
                pipeClient.SetPriority(((AppTraffic)box.DataContext).ItemOrder, box.SelectedIndex);
            }
        }

        private void Blocked_Click(object sender, RoutedEventArgs e)
        {
            var box = (CheckBox)sender;
            // An unchecked or indeterminate box sends 0.
            pipeClient.SetBlocked(((AppTraffic)box.DataContext).ItemOrder, box.IsChecked == true ? 1 : 0);
        }
    }
}
