namespace Dashboard
{
    public partial class App : System.Windows.Application
    {
    }
}
