namespace DorleTro
{
    /// <summary>
    /// Application class for DorleTro
    /// </summary>
    public partial class App : System.Windows.Application
    {
    }
}
