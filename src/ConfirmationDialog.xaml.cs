using System.Collections.Generic;
using System.Windows;

namespace DiscoveryUtilityUI
{
    /// <summary>
    /// Interaction logic for ConfirmationDialog.xaml: lists the source projects missing from the
    /// target collection. Continue closes it with DialogResult true, Cancel with false.
    /// </summary>
    public partial class ConfirmationDialog : Window
    {
        public ConfirmationDialog(List<string> notAvailableProjects)
        {
            InitializeComponent();
            ListMissingProjects.ItemsSource = notAvailableProjects;
        }

        private void BTNContinueClick(object sender, RoutedEventArgs e)
        {
            DialogResult = true;
        }

        private void BTNCancelClick(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
        }
    }
}
