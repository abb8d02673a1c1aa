/*
 * A WPF window that tells the user, at load, whether a newer version exists, using the versionNew
 * flag set by the caller. When it does, the window offers a button that opens the download page
 * and then closes.
 */
using System.Windows;
using System.Windows.Controls;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for CheckUpdate.xaml
    /// </summary>
    public partial class CheckUpdate : Window
    {
        /// <summary>
        /// Read only in Window_Loaded, so it must be set before the window is shown.
        /// </summary>
        public bool versionNew;

        public CheckUpdate()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void GetNames()
        {
            this.Title = MapTest.Properties.Resources.update;
            this.btnClose.Content = MapTest.Properties.Resources.close;
            this.lblLatest.Text = MapTest.Properties.Resources.latestVersion;
            this.lblOld.Text = MapTest.Properties.Resources.newVersion;
            this.btnDownload.Content = MapTest.Properties.Resources.downloadAndUpdate;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetNames();
            // Only one of the two messages is made visible here; the download button appears only
            // for a newer version.
            if (versionNew)
            {
                this.lblOld.Visibility = Visibility.Visible;
                this.btnDownload.Visibility = Visibility.Visible;
            }
            else
                this.lblLatest.Visibility = Visibility.Visible;
        }

        private void btnDownload_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The URL is passed to Process.Start, which hands it to the shell to open.
                System.Diagnostics.Process.Start("http://www.fleetserver.example/fleetlocator");
            }
            catch
            {
                // On failure the window stays open so the user can close it or try again.
                MessageBox.Show(MapTest.Properties.Resources.problemOccured);
                return;
            }
            this.Close();
        }
    }
}
