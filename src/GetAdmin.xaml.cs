/*
 * A WPF window that asks for administrator rights. Its button restarts the current executable
 * through the "runas" verb and shuts this instance down, and closing the window also shuts down
 * the whole application.
 */
using System.Windows;
using System.Windows.Controls;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for GetAdmin.xaml
    /// </summary>
    public partial class GetAdmin : Window
    {
        public GetAdmin()
        {
            InitializeComponent();
        }

        private void BtnGetAdmin_Click(object sender, RoutedEventArgs e)
        {
            // The current instance shuts down whether or not the elevated start succeeded, since
            // the return value is not checked.
            RunElevated(System.Windows.Forms.Application.ExecutablePath);
            Application.Current.Shutdown();
        }

        private static bool RunElevated(string fileName)
        {
            System.Diagnostics.ProcessStartInfo processInfo = new System.Diagnostics.ProcessStartInfo();
            // The "runas" verb asks Windows to start the process elevated, which shows the UAC
            // prompt.
            processInfo.Verb = "runas";
            processInfo.FileName = fileName;
            try
            {
                System.Diagnostics.Process.Start(processInfo);
                return true;
            }
            catch (System.ComponentModel.Win32Exception)
            {
                // Win32Exception is thrown when the process cannot be started, for example when
                // the user declines the prompt.
                return false;
            }
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing this window ends the application instead of returning to any other window.
            Application.Current.Shutdown();
        }

        private void GetNames()
        {
            this.Title = MapTest.Properties.Resources.configuration;
            this.btnGetAdmin.Content = MapTest.Properties.Resources.grantPermit;
            this.lblProgramWillRestart.Text = MapTest.Properties.Resources.programWillRestart;
        }
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetNames();
        }
    }
}
