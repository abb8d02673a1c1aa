/*
 * A WPF window that asks a remote server, on load, which guests are waiting for permission and
 * which are already permitted under networkKey, and lists each group. The user can grant a
 * selected waiting guest or cancel a selected permitted one, which sends a second request and
 * closes the window when the reply reports success. Both requests put networkKey in the query
 * string, so it has to be set before the window loads. The reply is split into fixed 8-character
 * guest IDs, with waiting IDs between a leading '@' and the first '!' and permitted IDs after it.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for CheckConnectionRequest.xaml
    /// </summary>
    public partial class CheckConnectionRequest : Window
    {
        /// <summary>
        /// Set by the caller before the window loads; it is appended as-is to the query string of
        /// both server requests.
        /// </summary>
        public string networkKey;

        public CheckConnectionRequest()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills the title, labels and button captions from the localized resources; Window_Loaded
        /// calls it before making the request.
        /// </summary>
        private void GetNames()
        {
            this.Title = MapTest.Properties.Resources.checkguests;
            this.lblWaiting.Text = MapTest.Properties.Resources.waitingForPermit + ":";
            this.btnPermit.Content = MapTest.Properties.Resources.permit;
            this.btnCancel.Content = MapTest.Properties.Resources.cancel;
            this.btnClose.Content = MapTest.Properties.Resources.close;
            this.lblPermitted.Text = MapTest.Properties.Resources.permitted + ":";
            this.lblNoData.Text = MapTest.Properties.Resources.noWaiting;
        }

        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            GetNames();
            string result = "";
            try
            {
                System.Net.HttpWebRequest request =
                System.Net.WebRequest.Create("http://fleetserver.example/fleetxml/checkrequest.php?auth=YOUR_AUTH_KEY&nk=" + networkKey)
                as System.Net.HttpWebRequest;

                // execute the request
                System.Net.HttpWebResponse
                  response = (System.Net.HttpWebResponse)
                  request.GetResponse();

                // we will read data via the response stream
                System.IO.Stream resStream = response.GetResponseStream();

                // The reply is decoded as ASCII.
                System.Text.Encoding encode = System.Text.Encoding.ASCII;
                using (System.IO.StreamReader readStream = new System.IO.StreamReader(resStream, encode))
                {
                    string line = readStream.ReadToEnd();
                    // The HTML wrapper is removed so only the payload is parsed.
                    line = line.Replace("<html><body>", "");
                    line = line.Replace("</body></html>", "");
                    result = line;
                    // Parsing errors are swallowed here, so a malformed reply leaves the lists as
                    // filled so far, with no message; the outer catch only reports failures in the
                    // request or the read.
                    try
                    {
                        // A payload shorter than 5 characters means nothing to show, so the
                        // no-data label appears and both action buttons are disabled.
                        if (result.Length < 5)
                        {
                            this.lblNoData.Visibility = Visibility.Visible;
                            this.btnPermit.IsEnabled = false;
                            this.btnCancel.IsEnabled = false;
                        }
                        else
                        {
                            // Only payloads starting with '@' are parsed; any other text leaves
                            // both lists empty.
                            if (result.Substring(0, 1) == "@")
                            {
                                // "@!" at the start means no guests are waiting, so everything
                                // after those two characters is permitted IDs.
                                if (result.Substring(1, 1) == "!")
                                {
                                    string strPermitted = result.Substring(2, result.Length - 2);
                                    // IDs are taken as 8-character chunks and any shorter
                                    // remainder is dropped, e.g. 19 characters give 2 IDs and lose
                                    // 3.
                                    for (int i = 0; i < strPermitted.Length / 8; i++)
                                    {
                                        this.listPermitted.Items.Add(strPermitted.Substring(i * 8, 8));
                                    }
                                }
                                else
                                {
                                    // Waiting IDs sit between '@' and the first '!', e.g.
                                    // "@ABCDEFGH!12345678" has '!' at index 9, giving Substring(1,
                                    // 8) = "ABCDEFGH" and then Substring(10, 8) = "12345678";
                                    // without a '!' the length is -2 and the throw is swallowed.
                                    string strWaiting = result.Substring(1, result.IndexOf("!", 0) - 1);
                                    string strPermitted = "";
                                    for (int i = 0; i < strWaiting.Length / 8; i++)
                                    {
                                        this.listWaiting.Items.Add(strWaiting.Substring(i * 8, 8));
                                    }
                                    strPermitted = result.Substring(result.IndexOf("!", 0) + 1, result.Length - result.IndexOf("!", 0) - 1);
                                    for (int i = 0; i < strPermitted.Length / 8; i++)
                                    {
                                        this.listPermitted.Items.Add(strPermitted.Substring(i * 8, 8));
                                    }
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Reached when creating, sending or reading the request throws.
                MessageBox.Show(MapTest.Properties.Resources.connectionProblem);
            }
        }

        /// <summary>
        /// Sends the selected waiting guest with result=1 to grant, or the selected permitted guest
        /// with result=2 to cancel; callers must ensure a selection because these reads run outside
        /// the try.
        /// </summary>
        private void DoPermitOrCancel(bool isPermit)
        {
            string guest = "";
            string result = "";
            if (isPermit)
            {
                guest = this.listWaiting.SelectedValue.ToString();
                result = "1";
            }
            else
            {
                guest = this.listPermitted.SelectedValue.ToString();
                result = "2";
            }
            try
            {
                System.Net.HttpWebRequest request =
                System.Net.WebRequest.Create("http://fleetserver.example/fleetxml/dopermitorcancel.php?auth=YOUR_AUTH_KEY&nk=" + networkKey + "&guest=" + guest + "&result=" + result)
                as System.Net.HttpWebRequest;

                // execute the request
                System.Net.HttpWebResponse
                  response = (System.Net.HttpWebResponse)
                  request.GetResponse();

                // we will read data via the response stream
                System.IO.Stream resStream = response.GetResponseStream();

                System.Text.Encoding encode = System.Text.Encoding.ASCII;
                using (System.IO.StreamReader readStream = new System.IO.StreamReader(resStream, encode))
                {
                    string line = readStream.ReadToEnd();
                    // Only a reply containing "success" shows the confirmation and closes the
                    // window; any other reply leaves it open without a message.
                    if (line.Contains("success"))
                    {
                        if (isPermit)
                            MessageBox.Show(MapTest.Properties.Resources.permitGranted);
                        else
                            MessageBox.Show(MapTest.Properties.Resources.permitCancelled);
                        this.Close();
                    }
                }
            }
            catch
            {
                MessageBox.Show(MapTest.Properties.Resources.connectionProblem);
            }
        }
        private void btnPermit_Click(object sender, RoutedEventArgs e)
        {
            // Guards DoPermitOrCancel, which would otherwise call ToString on a null selection.
            if (this.listWaiting.SelectedValue == null)
            {
                MessageBox.Show(MapTest.Properties.Resources.selectOneItem);
                return;
            }
            DoPermitOrCancel(true);
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            // Same guard for the permitted list before a cancel.
            if (this.listPermitted.SelectedValue == null)
            {
                MessageBox.Show(MapTest.Properties.Resources.selectOneItem);
                return;
            }
            DoPermitOrCancel(false);
        }
    }
}
