/*
 * Shows the license HTML in a browser control. Accepting creates and shows the main window and
 * keeps it so getMainWindow can return it, while quitting asks for confirmation before shutting
 * the application down.
 */
using System.IO;
using System.Windows.Controls;

namespace DiscoveryUtilityUI
{
    /// <summary>
    /// Interaction logic for EULAWindow.xaml
    /// </summary>
    
    public partial class EULAWindow : System.Windows.Window
    {
        MainWindow home;
        public EULAWindow()
        {
            InitializeComponent();
            //load the EULA agreement
            FileStream htmlSource = new FileStream("OtherResources/EULA.html", FileMode.Open, FileAccess.Read);
            wb_eula.NavigateToStream(htmlSource);
        }

        private void BTNNextClick(object sender, System.Windows.RoutedEventArgs e)
        {
            home = new MainWindow();
            this.Hide();
            home.Show();           
        }

        private void BTNQuitClick(object sender, System.Windows.RoutedEventArgs e)
        {
            if (System.Windows.MessageBox.Show("Are you sure that you would like to close the form?", "Form Closing",
                  System.Windows.MessageBoxButton.YesNo, System.Windows.MessageBoxImage.Question) == System.Windows.MessageBoxResult.Yes)
            {
                System.Windows.Application.Current.Shutdown();
            }
            else
            {
                this.Activate();
            }
        }

        /// <summary>
        /// Returns null until the Next button has been clicked.
        /// </summary>
        public MainWindow getMainWindow()
        {
            return home;
        }
    }
}
