using System.Windows;
using System.Windows.Controls;

namespace SimpleDownloader
{
    /// <summary>
    /// Interaction logic for Options.xaml
    /// </summary>
    public partial class Options : Window
    {
        public Options()
        {
            InitializeComponent();
        }
    }
}
