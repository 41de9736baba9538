using System.Windows;

namespace GpuSwitchBG
{
    public partial class App : Application
    {
        /// <summary>
        /// WPF raises Loaded only for a window that is shown, so MainWindow is shown off-screen,
        /// with no taskbar button, and hidden again once its Loaded handler has run.
        /// </summary>
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            var window = new MainWindow { ShowInTaskbar = false, ShowActivated = false, WindowStyle = WindowStyle.None, Left = -32000, Top = -32000 };
            window.Loaded += delegate { window.Hide(); };
            window.Show();
        }
    }
}
