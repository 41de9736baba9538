using System.Windows.Controls;

namespace Dashboard
{
    /// <summary>
    /// A side-bar button: the module's logo and name. MainWindow names it and button1 after the
    /// module, and marks the active one with bActiveFlag.
    /// </summary>
    public partial class ModuleButtonControl : UserControl
    {
        public bool bActiveFlag;

        public ModuleButtonControl()
        {
            InitializeComponent();
        }
    }
}
