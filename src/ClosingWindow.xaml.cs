/*
 * Shows a closing message by putting the Resources closing text in the title and the label when
 * the window loads, then shuts the application down once that content has been rendered.
 */
using System;
using System.Windows;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for ClosingWindow.xaml
    /// </summary>
    public partial class ClosingWindow : Window
    {
        public ClosingWindow()
        {
            InitializeComponent();
        }

        private void GetNames()
        {
            this.Title = MapTest.Properties.Resources.closing;
            this.lblClosing.Text = MapTest.Properties.Resources.closing;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetNames();
        }

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // ContentRendered fires after the first frame is drawn, so the closing text is on
            // screen before the application exits.
            Application.Current.Shutdown();
        }
    }
}
