using System.Reflection;
using System.Windows;

namespace DiscoveryUtilityUI
{
    /// <summary>
    /// Interaction logic for AboutUs.xaml: shows the program's name and version.
    /// </summary>
    public partial class AboutUs : Window
    {
        public AboutUs()
        {
            InitializeComponent();
            LBLVersion.Text = "Version " + Assembly.GetExecutingAssembly().GetName().Version;
        }

        private void BTNOkClick(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
