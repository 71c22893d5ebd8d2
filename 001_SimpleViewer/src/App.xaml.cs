namespace SimpleViewer
{
    public partial class App : System.Windows.Application
    {
    }
}
