/*
 * A WPF window that shows a caller-supplied message with a localized title and a close button.
 */
using System.Windows;
using System.Windows.Controls;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for ConnectionMessage.xaml
    /// </summary>
    public partial class ConnectionMessage : Window
    {
        /// <summary>
        /// Copied into the label only at load, so later changes are not shown.
        /// </summary>
        public string message;

        public ConnectionMessage()
        {
            InitializeComponent();
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void GetNames()
        {
            this.Title = MapTest.Properties.Resources.message;
            this.btnClose.Content = MapTest.Properties.Resources.close;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetNames();
            this.lblMessage.Text = message;
        }
    }
}
