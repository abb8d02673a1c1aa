/*
 * Runs a fleet map window that shows vehicle positions from a per-network SQLite database the
 * server publishes. On load it applies the saved language, labels, map view and zone center from
 * Settings.ini in the user's Documents folder. It then reads or registers this machine's network
 * key in the local-machine registry and checks the subscription with the server, which starts a
 * one-second DispatcherTimer. Every 20 ticks a background task downloads the current key's
 * database, and back on the UI thread LoadDB rebuilds both grids and the markers, then
 * CompareZoneChange decides whether the zone alert flashes. The connect buttons exchange HTTP
 * requests that can switch networkKeyGlobal to another network's key, so later downloads come from
 * that network.
 */
using System.Windows;
using System.Windows.Controls;
using System.Data;
using System.Data.SQLite;
using System.Windows.Threading;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using System.Net;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Reflection;
using Microsoft.Win32;
using System.Linq;
using System.Net.NetworkInformation;
using System.Text;
using System.Media;
using Microsoft.Maps.MapControl.WPF;

namespace MapTest
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Shared one-second clock for refresh countdowns, button cooldowns and renewal rechecks;
        /// it does nothing until StartConnection or AnotherNetworkConnectionSuccess attaches
        /// DispatcherTimer_Tick and starts it.
        /// </summary>
        DispatcherTimer dispatcherTimer = new DispatcherTimer();
        /// <summary>
        /// Starts as a file in the working directory; DownloadDB replaces it after every successful
        /// download, and LoadDB opens whatever it points to at that moment.
        /// </summary>
        string connectionString = "data source=db.db";

        /// <summary>
        /// Written by DownloadDB on a worker thread and read by the tick after the await, to choose
        /// between the connected and connecting label styles.
        /// </summary>
        bool connectionState = true;

        /// <summary>
        /// Base caption the tick restores after each cooldown; it moves between connect,
        /// cancel-request and disconnect as the link to another network changes state.
        /// </summary>
        string btnConnectAnotherText = Properties.Resources.connect;
        /// <summary>
        /// One cryptographic generator shared by every call to NextIndex.
        /// </summary>
        private static RandomNumberGenerator random = RandomNumberGenerator.Create();
        /// <summary>
        /// Key of the network whose data is shown: the download URL, the renewal query and the
        /// window title all use it; it starts as this machine's key and
        /// AnotherNetworkConnectionSuccess replaces it with the other network's key.
        /// </summary>
        string networkKeyGlobal;
        /// <summary>
        /// Committed zone center; while it is null LoadDB lists nothing in the zone grid.
        /// </summary>
        Location rightClickLocation;
        /// <summary>
        /// Point under the last right click; it becomes the zone center only when the context menu
        /// item is chosen.
        /// </summary>
        Location previewRightClickLocation;
        /// <summary>
        /// The one zone-center marker, built on the first CreateZoneCenter call and moved on later
        /// calls.
        /// </summary>
        Canvas canvasZone = new Canvas();
        /// <summary>
        /// Stays false while ConfigureWindow sets checkboxes from the INI, so the Checked and
        /// Unchecked handlers neither write the file back nor show messages during startup.
        /// </summary>
        bool windowLoaded = false;
        /// <summary>
        /// True after the other network has accepted a request that is not yet permitted; it
        /// switches the connect button into cancel mode.
        /// </summary>
        bool connectionRequested = false;
        /// <summary>
        /// Set by each connection-related button; the tick then disables those buttons for
        /// timeForWait ticks.
        /// </summary>
        bool waitForNewRequest = false;
        /// <summary>
        /// Once true, the connect button means disconnect and CheckExpiration no longer starts a
        /// new connection.
        /// </summary>
        bool connectedToAnotherNetwork = false;
        /// <summary>
        /// Set after the first successful renewal check on this machine's own network, so
        /// StartConnection runs once.
        /// </summary>
        bool connectedToNetwork = false;

        /// <summary>
        /// Position-in-grid to unique ID for the zone rows of the latest refresh;
        /// PreviousDictionary keeps the last set that raised an alert, and CompareZoneChange
        /// compares the two.
        /// </summary>
        Dictionary<int, string> LastDictionary;
        Dictionary<int, string> PreviousDictionary;

        /// <summary>
        /// Tells CreateZoneCenter whether to build the marker or just move it.
        /// </summary>
        bool zoneCenterCreated = false;
        /// <summary>
        /// Set by CompareZoneChange when zone membership changes and cleared only by
        /// btnDisableAlert_Click; while true and alerts are on, the tick flashes the controls.
        /// </summary>
        bool zoneAlert = false;

        /// <summary>
        /// Ticks left before the next download; with the one-second interval, 20 means a refresh
        /// about every 20 seconds.
        /// </summary>
        int timeSpan = 20;
        /// <summary>
        /// Cooldown ticks for the connection buttons once waitForNewRequest is set.
        /// </summary>
        int timeForWait = 15;
        /// <summary>
        /// Ticks between renewal rechecks: 10000 one-second ticks is roughly 2 hours 47 minutes.
        /// </summary>
        int timeExpiry = 10000;

        /// <summary>
        /// Random base name of the most recent download, so each download lands in a new file
        /// instead of the one the last connection string named.
        /// </summary>
        string downloadedFileName;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Fills every caption from the resource strings, so it has to run after Window_Loaded sets
        /// the UI culture, or the labels stay in the system language; grid columns 1 to 6 get
        /// headers and column 0 is left as declared in XAML.
        /// </summary>
        private void GetNames()
        {
            btnConnectAnotherText = Properties.Resources.connect;
            lblMapSettings.Text = Properties.Resources.mapSettings;
            lblConnectedRenewal.Text = Properties.Resources.ConnectedRenewal;
            lblRenewal.Text = "["+Properties.Resources.connectionProblem+"]";
            lblNetwork.Text = Properties.Resources.network +":";
            lblMonitorAnother.Text = Properties.Resources.monitorAnother + ":";
            lblHideTrack.Text = Properties.Resources.hideTrack + ":";
            lblZoneRadius.Text = Properties.Resources.zoneRadius + ":";
            lblRightClick.Text = "("+Properties.Resources.rightClick + ")";
            lblMinutes.Text = Properties.Resources.minutesBefore;
            btnConnectAnother.Content = Properties.Resources.connect;
            btnCheckAnotherAuth.Content = Properties.Resources.checkAuthorization;
            btnCheckConnRequest.Content = Properties.Resources.check;
            lblcheckGuests.Text = Properties.Resources.checkguests;
            radioDisplayName.Content = Properties.Resources.useDisplayName;
            radioAssignedName.Content = Properties.Resources.useAssigned;
            lblNetworkConnected.Text =Properties.Resources.connected;
            lblAnotherNetworkConnected.Text = Properties.Resources.connected;
            btnCheckForUpdate.Content = Properties.Resources.checkUpdate;
            btnHelp.Content = Properties.Resources.helpDocument;
            btnRenewalLink.Content = Properties.Resources.renewal;
            tabMap.Header = Properties.Resources.map;
            tabTrackName.Header = Properties.Resources.trackList;
            lblNetworkList.Text=Properties.Resources.networkList;
            dgridNetwork.Columns[1].Header = Properties.Resources.uniqueID;
            dgridNetwork.Columns[2].Header = Properties.Resources.assignedName;
            dgridNetwork.Columns[3].Header = Properties.Resources.displayName;
            dgridNetwork.Columns[4].Header = Properties.Resources.lastLatitude;
            dgridNetwork.Columns[5].Header = Properties.Resources.lastLongitude;
            dgridNetwork.Columns[6].Header = Properties.Resources.lastSeen;
            dgridZone.Columns[1].Header = Properties.Resources.uniqueID;
            dgridZone.Columns[2].Header = Properties.Resources.assignedName;
            dgridZone.Columns[3].Header = Properties.Resources.displayName;
            dgridZone.Columns[4].Header = Properties.Resources.lastLatitude;
            dgridZone.Columns[5].Header = Properties.Resources.lastLongitude;
            dgridZone.Columns[6].Header = Properties.Resources.lastSeen;
            chkHideOldTracks.Content = Properties.Resources.hideTrackCheckBox;
            lblUniqueID.Text = Properties.Resources.uniqueID+":";
            lblAssign.Text = Properties.Resources.assign + ":";
            btnAssignName.Content = Properties.Resources.assignLocal;
            lblZoneList.Text = Properties.Resources.zoneList;
            chkAlert.Content = Properties.Resources.getAlert;
            chkAlertSound.Content = Properties.Resources.enableSound;
            btnDisableAlert.Content = Properties.Resources.disableAlert;
            MenuItemAddZone.Header = Properties.Resources.createZoneCenter;
            lblLanguage.Text = Properties.Resources.language;
        }


        /// <summary>
        /// Startup order matters: culture before captions, captions and combo contents before the
        /// registry check, because that check can start the first download and LoadDB reads the
        /// combos, dictionaries and zone center.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            // The map control needs credentials before it requests tiles.
            map.CredentialsProvider = new ApplicationIdCredentialsProvider("YOUR_BING_MAPS_KEY");

            // Settings live under Documents\Fleet Locator; the next statement creates that folder
            // on the first run, when the usesettings entry reads back empty.
            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

            //Used First Opening App
            if (ini.IniReadValue("Entrance", "usesettings") == "") { Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator"); ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini"); ini.IniWriteValue("Entrance", "usesettings", "true"); }

            //use language



            if (ini.IniReadValue("Settings", "Language") == "en")
            {

            }
            else if (ini.IniReadValue("Settings", "Language") == "tr")
            {
                // Only "tr" changes the culture; "en" or any other value leaves the system
                // culture, so resource lookups fall back to whatever it selects.
                CultureInfo.CurrentCulture = new CultureInfo("tr-TR", true);
                CultureInfo.CurrentUICulture = new CultureInfo("tr-TR", true);
            }

            // Runs after the culture change so Properties.Resources returns the chosen language.
            GetNames();
           

            // Restores rightClickLocation as well, so the first LoadDB can already fill the zone
            // list.
            GetMapLastPosition();

            // Must run before CheckRegistry, because LoadDB reads cbNumeric.SelectedValue and
            // cbZoneRadius.SelectedValue, which are filled here.
            ConfigureWindow();

            // Created before CheckRegistry, whose connection path reaches CompareZoneChange
            // through FirstTick.
            LastDictionary = new Dictionary<int, string>();
            PreviousDictionary = new Dictionary<int, string>();

            // May hide this window for elevation, register a new key, or start the timer through
            // CheckExpiration.
            CheckRegistry();

            // Set last, so the Checked events raised while ConfigureWindow applied saved values
            // did not rewrite the INI.
            windowLoaded = true;
        }

        /// <summary>
        /// Fills the combo boxes, applies the saved settings and compares the running assembly
        /// version with the version the server publishes.
        /// </summary>
        private void ConfigureWindow()
        {

            // Hide-after choices from 3 to 600 minutes; LoadDB treats the selected value as a
            // threshold in minutes.
            for (int i = 3; i < 601; i++)
            {
                cbNumeric.Items.Add(i);
            }

            // Default threshold, kept when the INI has no HideAfter entry.
            cbNumeric.Text = "15";

            // Zone radius choices from 1 to 99, compared against GetDistance in kilometres.
            for (int i = 1; i < 100; i++)
            {
                cbZoneRadius.Items.Add(i);
            }

            cbZoneRadius.Text = "3";



            // The statements below run in order, and the first value that cannot be converted ends
            // the block: with no HideAfter entry the radius keeps its default of 3, but the
            // other-network text before it has already been set.
            try
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

                if (ini.IniReadValue("Settings", "UseDisplayName") == "false") radioAssignedName.IsChecked = true;
                if (ini.IniReadValue("Settings", "HideTracks") == "true") chkHideOldTracks.IsChecked = true;
                // Sound also checks the alert box, matching what chkAlertSound_Checked would do,
                // since that handler is inert before windowLoaded is set.
                if (ini.IniReadValue("Settings", "AlertSound") == "true") { chkAlertSound.IsChecked = true; chkAlert.IsChecked = true; }
                if (ini.IniReadValue("Settings", "Alert") == "true") chkAlert.IsChecked = true;
                txtAnotherNetwork.Text = ini.IniReadValue("Network", "Another");
                // Going through an int normalises the saved text, for example "015" becomes "15",
                // so it matches a combo item; non-numeric text throws and is absorbed by the
                // catch.
                cbNumeric.Text = Convert.ToInt32(ini.IniReadValue("Settings", "HideAfter")).ToString();
                cbZoneRadius.Text = Convert.ToInt32(ini.IniReadValue("Zone", "Radius")).ToString();
            }
            catch
            {

            }
            // Shows the four-part assembly version.
            lblVersion.Text = Assembly.GetExecutingAssembly().GetName().Version.ToString();

            // A failed load, an unreachable server or a document with no version element throws
            // and is ignored, so startup continues without a dialog.
            try
            {

                XmlDocument document = new XmlDocument();
                document.Load("http://www.evvidex.example/versionfleetlocator.xml");

                XmlNodeList versionNodes = document.GetElementsByTagName("version");

                // Exact string match: any difference, including a lower server version, opens the
                // update dialog as new.
                if (Assembly.GetExecutingAssembly().GetName().Version.ToString() == versionNodes[0].InnerText)
                {

                }
                else
                {
                    CheckUpdate check = new CheckUpdate();
                    check.versionNew = true;
                    check.ShowDialog();

                }


            }
            catch
            {


            }

        }

        /// <summary>
        /// Gets this machine's network key: if the registry holds none, an administrator run
        /// generates one, registers it with the server along with a MAC address and stores it
        /// encoded; otherwise it decodes the stored key. Either path ends in CheckExpiration, which
        /// starts the connection.
        /// </summary>
        private void CheckRegistry()
        {
            RegistryKey rk1 = null;
            // Picks the registry view that matches the OS, so a 32-bit process on 64-bit Windows
            // reads the native key instead of the redirected one.
            if (Environment.Is64BitOperatingSystem)
            {
                rk1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            }
            else
            {
                rk1 = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
            }

            var registryKey = rk1.OpenSubKey("SOFTWARE\\" + "\\Evvidex\\\\FleetLocator");

            // A missing key or a missing NK value both mean this machine has no registered network
            // yet.
            if (registryKey == null || registryKey.GetValue("NK") == null)
            {
                WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                bool isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);
                // Writing under HKLM needs elevation, so a normal user is sent to the GetAdmin
                // window and this one is hidden.
                if (!isElevated)
                {
                    this.Hide();
                    GetAdmin getAdmin = new GetAdmin();
                    getAdmin.Show();
                }
                else
                {
                    // Takes the physical address of the first interface that is up; FirstOrDefault
                    // returns null when none is up.
                    string macAddress = (from nic in NetworkInterface.GetAllNetworkInterfaces()
                                where nic.OperationalStatus == OperationalStatus.Up
                                select nic.GetPhysicalAddress().ToString()).FirstOrDefault();

                    // Catches no address and empty or very short address strings, where no usable
                    // address came back.
                    if (macAddress == null || macAddress.Length < 5)
                    {
                        MessageBox.Show("Code:NA01 " + Properties.Resources.internetConnectionProblem);
                        this.Close();
                    }
                    else
                    {

                        // Up to three candidate keys, each eight characters alternating digit and
                        // letter, such as 4k7m2p9x; with 9 digits and 22 letters there are 9^4 ×
                        // 22^4 = 1,536,953,616 possible keys. If all three come back unavailable,
                        // the loop ends without storing a key or starting a connection.
                        for (int i = 0; i < 3; i++)
                        {
                            string key = RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1);

                            try
                            {
                                HttpWebRequest request;
                                request = WebRequest.Create("http://evvidex.example/fleetxml/checknetwork.php?auth=YOUR_AUTH_KEY&nk=" + key) as HttpWebRequest;
                                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                                Encoding enc = Encoding.ASCII;
                                using (StreamReader loResponseStream = new StreamReader(response.GetResponseStream(), enc))
                                {

                                    string Result = loResponseStream.ReadToEnd();

                                    // A substring test: any reply containing "available" counts as
                                    // a free key.
                                    if (Result.Contains("available"))
                                    {
                                        try
                                        {
                                            HttpWebRequest request2;
                                            // Registration ties the new key to this machine's MAC
                                            // address on the server.
                                            request2 = WebRequest.Create("http://evvidex.example/fleetxml/cr.php?auth=YOUR_AUTH_KEY&nk=" + key + "&makey=" + macAddress) as HttpWebRequest;
                                            HttpWebResponse response2 = (HttpWebResponse)request2.GetResponse();

                                            Encoding enc2 = Encoding.ASCII;
                                            using (StreamReader responseStream = new StreamReader(response2.GetResponseStream(), enc2))
                                            {

                                                string result = responseStream.ReadToEnd();

                                                if (result.Contains("success"))
                                                {
                                                    // Same view choice as above, so the value is written
                                                    // where the next start reads it.
                                                    RegistryKey rk = null;
                                                    if (Environment.Is64BitOperatingSystem)
                                                    {
                                                        rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                                                    }
                                                    else
                                                    {
                                                        rk = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32);
                                                    }

                                                    RegistryKey key1 = rk.CreateSubKey("SOFTWARE\\" + "\\Evvidex\\\\FleetLocator");
                                                    // Stored through Encrypt; the else branch below
                                                    // reverses it with Decrypt.
                                                    key1.SetValue("NK", Encrypt(key));
                                                    networkKeyGlobal = key;
                                                    txtNetwork.Text = networkKeyGlobal;
                                                    // Runs the renewal check, which starts the timer and
                                                    // first download on success.
                                                    CheckExpiration();

                                                }
                                                else
                                                {
                                                    MessageBox.Show("Code:NR01 " + Properties.Resources.problemOccured);
                                                    // Any failure closes the window, and the return
                                                    // keeps the retry loop from continuing against a
                                                    // closing window.
                                                    this.Close(); return;
                                                }
                                            }
                                        }
                                        catch
                                        {
                                            MessageBox.Show("Code:NR02 " + Properties.Resources.problemOccured);
                                            this.Close(); return;
                                        }

                                        // Stops after the first key that was available, whether or
                                        // not its registration reached this point.
                                        break;
                                    }
                                }

                            }
                            catch
                            {
                                MessageBox.Show("Code:NR03 " + Properties.Resources.problemOccured);
                                this.Close(); return;
                            }
                        }

                    }

                }
            }
            else
            {
                //for when version changed and registry file copied to previous version registry file
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

                // The version is written before the elevation check, so after an upgrade a
                // non-elevated start is sent to GetAdmin once, and the next start goes straight to
                // the stored key.
                if (ini.IniReadValue("Entrance", "version") != Assembly.GetExecutingAssembly().GetName().Version.ToString())
                {
                    ini.IniWriteValue("Entrance", "version", Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                    bool isElevated = principal.IsInRole(WindowsBuiltInRole.Administrator);

                    if (!isElevated)
                    {
                        this.Hide();
                        GetAdmin getAdmin = new GetAdmin();
                        getAdmin.Show();
                        return;
                    }
                }


                // Decodes the key stored by the registration path.
                networkKeyGlobal = Decrypt(registryKey.GetValue("NK").ToString());
                txtNetwork.Text = networkKeyGlobal;
                CheckExpiration();
            }
        }

        /// <summary>
        /// Removes earlier downloads, asks the server how long the current key's subscription has
        /// left, and starts the connection on the first positive answer. A reply like "+3" shows "3
        /// days" and, being under 4, the expiry warning; "+12" shows only the days; a reply with
        /// "-" stops the timer.
        /// </summary>
        private void CheckExpiration()
        {
            try
            {
                // Deletes every database file DownloadDB left in data; a missing folder or a file
                // still in use throws and is ignored.
                Directory.Delete("data", true);
            }
            catch
            {


            }

            string result = "";
            try
            {
                HttpWebRequest request;
                request = WebRequest.Create("http://evvidex.example/fleetxml/renewal.php?auth=YOUR_AUTH_KEY&nk=" + networkKeyGlobal) as HttpWebRequest;
                HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                Encoding enc = Encoding.ASCII;
                using (StreamReader loResponseStream = new StreamReader(response.GetResponseStream(), enc))
                {

                    string Result = loResponseStream.ReadToEnd();
                    // Strips the HTML wrapper so only the status text stays, for example "+12".
                    Result = Result.Replace("<html><body>", "");
                    Result = Result.Replace("</body></html>", "");
                    result = Result;

                    // The "+" test comes first, so a reply containing both signs counts as active.
                    if (result.Contains("+"))
                    {
                        lblRenewal.Text = result.Replace("+", "") + " "+ Properties.Resources.days;

                        string days = result.Replace("+", "");

                        try
                        {

                            // A non-numeric day count throws here; the catch skips only the
                            // warning, not the connection start below.
                            if (Convert.ToInt32(days) < 4)
                            { lblWillExpire.Text = Properties.Resources.periodWillExpire + " " + days + " " + Properties.Resources.hideMessage; lblWillExpire.Visibility = Visibility.Visible; }
                        }
                        catch
                        {


                        }

                        // Only the first successful check connects; later checks from the tick or
                        // from AnotherNetworkConnectionSuccess only refresh the labels.
                        if (connectedToAnotherNetwork || connectedToNetwork)
                        {

                        }
                        else
                        {
                            StartConnection();
                            ConnectionMessage mesaj = new ConnectionMessage();
                            mesaj.message = Properties.Resources.connectedToOwn;
                            mesaj.ShowDialog();
                            connectedToNetwork = true;
                            btnCheckConnRequest.IsEnabled = true;
                        }
                        // While another network is shown, its own label stays and this one stays
                        // hidden.
                        if (!connectedToAnotherNetwork) lblNetworkConnected.Visibility = Visibility.Visible;

                    }
                    else if (result.Contains("-"))
                    {
                        MessageBox.Show(Properties.Resources.ownNetworkExpired);
                        lblRenewal.Text = Properties.Resources.pleaseCheckRenewal;
                        lblNetworkConnected.Visibility = Visibility.Hidden;
                        lblAnotherNetworkConnected.Visibility = Visibility.Hidden;
                        // Stopping the timer ends downloads and countdowns until something starts
                        // it again.
                        dispatcherTimer.Stop();
                    }
                    else
                    {
                        MessageBox.Show(Properties.Resources.connectionProblem);
                        lblRenewal.Text = Properties.Resources.connectionProblem;
                    }
                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Attaches the tick handler and starts the one-second timer, then downloads at once
        /// instead of waiting for the first 20-tick countdown.
        /// </summary>
        private void StartConnection()
        {
            dispatcherTimer.Tick += DispatcherTimer_Tick;
            dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
            dispatcherTimer.Start();

            FirstTick();
        }
        /// <summary>
        /// Runs DownloadDB on a pool thread and awaits it, so the window stays responsive; the
        /// continuation comes back on the UI thread, which LoadDB needs because it reads and
        /// changes controls.
        /// </summary>
        private async void FirstTick()
        {
            Task downloadTask = new Task(DownloadDB);
            downloadTask.Start();
            await downloadTask;

            LoadDB();
            CompareZoneChange();
        }

        /// <summary>
        /// Once a second it runs the button cooldown, the renewal countdown, the 20-tick download
        /// and refresh, the title countdown, and the alert flash, in that order.
        /// </summary>
        private async void DispatcherTimer_Tick(object sender, EventArgs e)
        {
            // During a cooldown the captions show the seconds left, for example "Connect 15", then
            // 14, down to 1.
            if (waitForNewRequest)
            {
                if (!connectedToAnotherNetwork)
                {
                    btnConnectAnother.IsEnabled = false;
                    btnConnectAnother.Content = btnConnectAnotherText + " " + timeForWait.ToString();
                }
                btnCheckAnotherAuth.IsEnabled = false;
                btnCheckConnRequest.IsEnabled = false;

                btnCheckAnotherAuth.Content = Properties.Resources.checkAuthorization + " " + timeForWait.ToString();
                btnCheckConnRequest.Content = Properties.Resources.check + " " + timeForWait.ToString();
                timeForWait--;

            }

            // timeForWait only drops while a cooldown runs, so it reaches 0 only at the end of
            // one, after 15 ticks.
            if (timeForWait == 0)
            {
                timeForWait = 15;
                btnConnectAnother.IsEnabled = true;
                // The check-request button comes back only when no request is pending and no other
                // network is connected; the authorization check comes back only while a request is
                // pending.
                if (connectionRequested || connectedToAnotherNetwork)
                {

                }
                else
                    btnCheckConnRequest.IsEnabled = true;

                if (connectionRequested) btnCheckAnotherAuth.IsEnabled = true;
                btnConnectAnother.Content = btnConnectAnotherText;
                btnCheckAnotherAuth.Content = Properties.Resources.checkAuthorization;
                btnCheckConnRequest.Content = Properties.Resources.check;

                waitForNewRequest = false;
            }


            // Every 10000 ticks the subscription is checked again with the server.
            if (timeExpiry == 0)
            {
                timeExpiry = 10000;
                CheckExpiration();

            }
            timeExpiry--;






            // timeSpan is reset before the await, so ticks that fire while the download runs count
            // down from 20 again and do not start a second download.
            if (timeSpan == 0)
            {
                timeSpan = 20;


                Task downloadTask = new Task(DownloadDB);
                downloadTask.Start();
                await downloadTask;

                LoadDB();
                // connectionState was set by the DownloadDB that just finished.
                ConnectionStatus(connectionState);
                CompareZoneChange();

                // zoneAlert stays set until the user dismisses it, so with both boxes checked the
                // sound repeats on every refresh, not only on the change.
                if (chkAlert.IsChecked == true && zoneAlert && chkAlertSound.IsChecked == true)
                {
                    SoundPlayer simpleSound = new SoundPlayer(Properties.Resources.alert);
                    simpleSound.Play();
                }

            }
            // Shows the key whose data is on screen and the seconds left before the next refresh.
            this.Title = "Fleet Locator " + Properties.Resources.network + ": " + networkKeyGlobal + " (" + Properties.Resources.refreshIn + " " + timeSpan.ToString() + " secs)";
            timeSpan--;


            // Swaps red and white on each tick, so the alert controls blink once a second.
            if (chkAlert.IsChecked == true && zoneAlert)
            {
                // Compares against the shared frozen Brushes.Red instance, which this method
                // assigns itself.
                if (btnDisableAlert.Background == Brushes.Red)
                {
                    btnDisableAlert.Background = Brushes.White;
                    tabTrackName.Background = Brushes.White;
                    lblZoneList.Background = Brushes.White;
                }
                else
                {
                    btnDisableAlert.Background = Brushes.Red;
                    tabTrackName.Background = Brushes.Red;
                    lblZoneList.Background = Brushes.Red;
                }
            }
        }
        /// <summary>
        /// Runs on a worker thread and touches no controls. Each call saves the database under a
        /// new random name in data and only then points connectionString at it; on failure
        /// connectionString keeps the previous file, so LoadDB shows the last data received.
        /// </summary>
        private void DownloadDB()
        {
            try
            {
                if (!Directory.Exists("data")) Directory.CreateDirectory("data");

                // Eight characters from the same generator as network keys; the files build up
                // until CheckExpiration deletes the folder.
                downloadedFileName = RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1) + RandomNo(1) + RandomString(1);

                using (WebClient client = new WebClient())
                {
                    client.DownloadFile("http://www.evvidex.example/fleetxml/data/" + networkKeyGlobal + ".db", "data/" + downloadedFileName + ".db");
                }
                connectionString = "data source=data/" +downloadedFileName + ".db";
                connectionState = true;
            }
            catch
            {
                connectionState = false;
            }
        }

        /// <summary>
        /// Rebuilds the track and zone grids and updates the map markers from the Track table of
        /// the latest download. Columns are read by position: 0 row ID, 1 unique ID, 2 display
        /// name, 3 latitude, 4 longitude, 5 last-seen Windows file time. Any exception ends the
        /// pass where it happened, leaving the grids holding the rows added so far.
        /// </summary>
        private void LoadDB()
        {

            //Name under Marker
            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Names.ini");

            try
            {

                //Track List
                this.dgridNetwork.Items.Clear();
                dgridZone.Items.Clear();

                //Hide After
                double selectedNumber = Convert.ToDouble(this.cbNumeric.SelectedValue.ToString());

                using (SQLiteConnection cnn = new SQLiteConnection(connectionString))
                {

                    SQLiteCommand cmd = new SQLiteCommand(cnn);
                    cnn.Open();

                    cmd.CommandText = "SELECT * FROM [Track]";
                    SQLiteDataAdapter da = new SQLiteDataAdapter(cmd);
                    DataTable dt = new DataTable();
                    da.Fill(dt);



                    for (int i = 0; i < dt.Rows.Count; i++)
                    {

                        bool foundAndChanged = false;
                        //Name
                        string name = dt.Rows[i][2].ToString();

                        // Names.ini maps unique IDs to names assigned locally through
                        // btnAssignName_Click.
                        string nameUnder = ini.IniReadValue("Names", dt.Rows[i][1].ToString());

                        if (radioAssignedName.IsChecked == true) name = nameUnder;

                        //Name

                        //Coordinates
                        string latitude = dt.Rows[i][3].ToString();
                        string longitude = dt.Rows[i][4].ToString();

                        // Values stored with a decimal comma, such as "41,0082", become "41.0082"
                        // so the invariant parse reads them.
                        if (latitude.Contains(",")) latitude = latitude.Replace(",", ".");
                        if (longitude.Contains(",")) longitude = longitude.Replace(",", ".");

                        double lati = Convert.ToDouble(latitude, CultureInfo.InvariantCulture);
                        double longi = Convert.ToDouble(longitude, CultureInfo.InvariantCulture);

                        //Seen

                        string lastSeen = dt.Rows[i][5].ToString();
                        // A file time counts 100-nanosecond intervals from 1601 UTC; FromFileTime
                        // gives local time.
                        DateTime dateTime = DateTime.FromFileTime(Convert.ToInt64(lastSeen));
                        lastSeen = dateTime.ToLongTimeString();

                        //UniqueID
                        string uniqueid = dt.Rows[i][1].ToString();

                        //hide after
                        bool oldTrack = false;

                        DateTime now = DateTime.Now;
                        // For example, seen 20 minutes ago with a threshold of 15 gives 20 > 15,
                        // so the track is old.
                        TimeSpan minuteCompare = now - dateTime;
                        double howManyMinutes = minuteCompare.TotalMinutes;

                        // Old tracks can still appear in the track grid, but they never join the
                        // zone list, and their markers are hidden.
                        if (howManyMinutes > selectedNumber) oldTrack = true; else oldTrack = false;


                        //dgridNetwork
                        if (chkHideOldTracks.IsChecked == true && oldTrack)
                        {
                        }
                        else
                        {
                            dgridNetwork.Items.Add(new
                            {
                                ID = dt.Rows[i][0],
                                UniqueID = dt.Rows[i][1],
                                Name = dt.Rows[i][2],
                                NameUnder = nameUnder,
                                Latitude = dt.Rows[i][3],
                                Longitude = dt.Rows[i][4],
                                Seen = dateTime.ToLocalTime().ToString()
                            });
                        }

                        if (oldTrack == false)
                        {
                            // A track joins the zone list when a zone center exists and the
                            // vehicle is closer than the radius in km; with radius 3, a vehicle
                            // 2.4 km away is listed.
                            if (rightClickLocation != null)
                                if (GetDistance(rightClickLocation, new Location(lati, longi)) < Convert.ToDouble(cbZoneRadius.SelectedValue.ToString()))
                                {

                                    dgridZone.Items.Add(new
                                    {
                                        ID = dt.Rows[i][0],
                                        UniqueID = dt.Rows[i][1],
                                        Name = dt.Rows[i][2],
                                        NameUnder = nameUnder,
                                        Latitude = dt.Rows[i][3],
                                        Longitude = dt.Rows[i][4],
                                        Seen = dateTime.ToLocalTime().ToString()
                                    });


                                }
                        }

                        // Maps
                        foreach (Canvas can in FindVisualChildren<Canvas>(this.map))
                        {
                            // Finds the existing marker by its unique-ID tag; the zone marker has
                            // no tag and is skipped, and with several matches all of them are
                            // updated.
                            if (can.Tag != null)
                            {
                                if (can.Tag.ToString() == uniqueid)
                                {
                                    can.ToolTip = Properties.Resources.uniqueID + ": " + uniqueid + "\n" + Properties.Resources.lastSeen + ": " + lastSeen;
                                    can.SetValue(MapLayer.PositionProperty, new Location(lati, longi));
                                    // The first TextBlock in a marker is its label, added after
                                    // the pin path when the marker is built.
                                    TextBlock tb = FindVisualChildren<TextBlock>(can).First();
                                    tb.Text = name;
                                    foundAndChanged = true;

                                    if (oldTrack) can.Visibility = Visibility.Hidden; else can.Visibility = Visibility.Visible;
                                }
                            }
                        }

                        // No marker carried this ID, so a new pin is built for it.
                        if (!foundAndChanged)
                        {
                            Canvas can = new Canvas();
                            can.Width = 50;
                            can.Height = 80;

                            can.SetValue(MapLayer.PositionProperty, new Location(lati, longi));
                            // Anchoring at the bottom center puts the pin's tip on the coordinate.
                            can.SetValue(MapLayer.PositionOriginProperty, PositionOrigin.BottomCenter);

                            // AnotherNetworkConnectionSuccess uses this opacity to tell vehicle
                            // markers from the zone marker.
                            can.Opacity = 0.8;
                            can.Tag = uniqueid;
                            can.ToolTip = Properties.Resources.uniqueID + ": " + uniqueid + "\n" + Properties.Resources.lastSeen + ": " + lastSeen;

                            System.Windows.Shapes.Path myPath = new System.Windows.Shapes.Path();
                            // A 50 by 50 square with its bottom edge drawn to a point at (25, 80),
                            // the pin tip.
                            myPath.Data = Geometry.Parse("M 0, 0 L 50, 0 50, 50 25, 80 0, 50 0, 0");
                            myPath.Fill = Brushes.Red;
                            myPath.Stroke = Brushes.Wheat;
                            myPath.StrokeThickness = 2;
                            can.Children.Add(myPath);

                            TextBlock myText = new TextBlock
                            {
                                TextAlignment = TextAlignment.Center,
                                Foreground = Brushes.White,
                                TextWrapping = TextWrapping.Wrap,
                                Width = 50,
                                Text = name
                            };

                            can.Children.Add(myText);
                            map.Children.Add(can);
                            // Old tracks get a marker too, but it stays hidden until a newer
                            // position arrives.
                            if (oldTrack) can.Visibility = Visibility.Hidden; else can.Visibility = Visibility.Visible;
                        }
                    }

                }
            }
            catch
            {

            }
        }

        /// <summary>
        /// Shows both network labels as connected in dark green after a successful download, or as
        /// connecting in orange after a failed one.
        /// </summary>
        private void ConnectionStatus(bool connectionContinue)
        {
            if (connectionContinue)
            {

                lblNetworkConnected.Text = Properties.Resources.connected;
                lblAnotherNetworkConnected.Text = Properties.Resources.connected;
                lblNetworkConnected.Foreground = Brushes.DarkGreen;
                lblAnotherNetworkConnected.Foreground = Brushes.DarkGreen;
            }

            else
            {
                lblNetworkConnected.Text = Properties.Resources.connecting;
                lblAnotherNetworkConnected.Text = Properties.Resources.connecting;
                lblNetworkConnected.Foreground = Brushes.Orange;
                lblAnotherNetworkConnected.Foreground = Brushes.Orange;

            }
        }

        /// <summary>
        /// Restores the saved map view and zone center. The two try blocks are independent, so a
        /// missing map entry does not stop the zone from being restored, and a missing entry leaves
        /// that part at its default.
        /// </summary>
        private void GetMapLastPosition()
        {

            try
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

                double Lat = Convert.ToDouble(ini.IniReadValue("Map", "Lat"), CultureInfo.InvariantCulture);
                double Lon = Convert.ToDouble(ini.IniReadValue("Map", "Lon"), CultureInfo.InvariantCulture);
                double Zoom = Convert.ToDouble(ini.IniReadValue("Map", "Zoom"), CultureInfo.InvariantCulture);

                map.Center = new Location(Lat, Lon);
                map.ZoomLevel = Zoom;
            }
            catch
            {

            }

            try
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                double Latitude = Convert.ToDouble(ini.IniReadValue("Zone", "Lat"), CultureInfo.InvariantCulture);
                double Longitude = Convert.ToDouble(ini.IniReadValue("Zone", "Lon"), CultureInfo.InvariantCulture);

                // Setting rightClickLocation here lets the first LoadDB fill the zone list.
                CreateZoneCenter(new Location(Latitude, Longitude));
                rightClickLocation = new Location(Latitude, Longitude);
            }
            catch
            {

            }

        }

        /// <summary>
        /// Picks length characters from a 22-letter alphabet without i, j, l and o; network keys
        /// and download names use one character at a time.
        /// </summary>
        public static string RandomString(int length)
        {
            return new string(Enumerable.Repeat("abcdefghkmnpqrstuvwxyz", length)
              .Select(s => s[NextIndex(s.Length)]).ToArray());
        }

        /// <summary>
        /// Picks length digits from 1 to 9, so zero never appears.
        /// </summary>
        public static string RandomNo(int length)
        {
            return new string(Enumerable.Repeat("123456789", length)
              .Select(s => s[NextIndex(s.Length)]).ToArray());
        }

        /// <summary>
        /// Takes four random bytes as an unsigned integer, modulo the alphabet size; for example
        /// 1000000007 % 9 = 8 picks the ninth character.
        /// </summary>
        private static int NextIndex(int length)
        {
            byte[] buffer = new byte[4];
            random.GetBytes(buffer);
            return (int)(BitConverter.ToUInt32(buffer, 0) % (uint)length);
        }



        /// <summary>
        /// Sets the alert when the zone grid differs from the last alert snapshot: a different ID
        /// at some position, a new position, or a changed count. Previous {0:A, 1:B} against
        /// current {0:B} counts as changed. The same IDs in a new order also count, two empty lists
        /// do not, and PreviousDictionary is updated only when something changed.
        /// </summary>
        private void CompareZoneChange()
        {
            Boolean changed = false;

            LastDictionary.Clear();
            for (int i = 0; i < dgridZone.Items.Count; i++)
            {
                var item = dgridZone.Items[i];
                // IDs come from parsing each row's anonymous-object text, since the grid rows are
                // anonymous types.
                LastDictionary.Add(i, GetValueFromObject(item.ToString(), "UniqueID"));

            }

            foreach (KeyValuePair<int, string> entry in LastDictionary)
            {
                if (PreviousDictionary.ContainsKey(entry.Key))
                {
                    if (entry.Value != PreviousDictionary[entry.Key]) changed = true;
                }
                else
                    changed = true;
            }

            // Catches rows that left the zone, which the loop above cannot see.
            if (LastDictionary.Count != PreviousDictionary.Count) changed = true;

            if (changed)
            {
                // Only raises the flag; btnDisableAlert_Click is what lowers it.
                zoneAlert = true;
                PreviousDictionary.Clear();
                for (int i = 0; i < dgridZone.Items.Count; i++)
                {
                    var item = dgridZone.Items[i];
                    PreviousDictionary.Add(i, GetValueFromObject(item.ToString(), "UniqueID"));
                }
            }
        }

        /// <summary>
        /// Reads one property from the text of an anonymous object. With "{ ID = 7, UniqueID =
        /// x9k2, Name = Van }" and key "UniqueID", it cuts the text at the key, finds the last "="
        /// before the first comma and the comma itself, and returns the trimmed "x9k2". It returns
        /// "0" when the key is absent.
        /// </summary>
        private string GetValueFromObject(string str, string key)
        {

            if (str.Contains(key))
            {
                // Uses the first occurrence of the key.
                int keyStart = str.IndexOf(key, 0);
                str = str.Substring(keyStart, str.Length - keyStart);

                int equal = 0;
                int comma = 0;
                for (int i = 0; i < str.Length; i++)
                {
                    if (str.Substring(i, 1) == "=") equal = i;
                    if (str.Substring(i, 1) == ",") { comma = i; break; }
                }

                str = str.Substring(equal + 1, comma - equal - 1).Trim();

                return str;
            }
            else
                return "0";
        }

        /// <summary>
        /// Walks the visual tree depth first and lazily, yielding each descendant of type T,
        /// including ones nested inside other matches; a null root yields nothing.
        /// </summary>
        public static IEnumerable<T> FindVisualChildren<T>(DependencyObject depObj) where T : DependencyObject
        {
            if (depObj != null)
            {
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
                {
                    DependencyObject child = VisualTreeHelper.GetChild(depObj, i);
                    if (child != null && child is T)
                    {
                        yield return (T)child;
                    }

                    foreach (T childOfChild in FindVisualChildren<T>(child))
                    {
                        yield return childOfChild;
                    }
                }
            }
        }

        /// <summary>
        /// Saves the combo choices and map view, stops the timer and shows the closing window.
        /// Decimal commas are turned into dots so GetMapLastPosition's invariant parse reads them
        /// back; in Turkish culture 41.01 prints as "41,01".
        /// </summary>
        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
            try
            {
                // A null selection throws and skips both combo settings, but the map view below is
                // still saved.
                ini.IniWriteValue("Settings", "HideAfter", this.cbNumeric.SelectedValue.ToString());
                ini.IniWriteValue("Zone","Radius", this.cbZoneRadius.SelectedValue.ToString());
            }
            catch
            {

            }
            string latitude = map.Center.Latitude.ToString();
            string longitude = map.Center.Longitude.ToString();
            string zoomValue = map.ZoomLevel.ToString();
            if (latitude.Contains(",")) latitude = latitude.Replace(",", ".");
            if (longitude.Contains(",")) longitude = longitude.Replace(",", ".");
            if (zoomValue.Contains(",")) zoomValue = zoomValue.Replace(",", ".");

            ini.IniWriteValue("Map", "Lat", latitude);
            ini.IniWriteValue("Map", "Lon", longitude);
            ini.IniWriteValue("Map", "Zoom", zoomValue);

            dispatcherTimer.Stop();
            dispatcherTimer.IsEnabled = false;

            ClosingWindow closeTime = new ClosingWindow();
            closeTime.Show();
        }



        /// <summary>
        /// Moves or creates the zone marker at the last right-click point and saves that point; the
        /// zone list changes on the next refresh.
        /// </summary>
        private void MenuItemAddZone_Click(object sender, RoutedEventArgs e)
        {
            CreateZoneCenter(previewRightClickLocation);
            rightClickLocation = previewRightClickLocation;

            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

            string latitude = rightClickLocation.Latitude.ToString();
            string longitude = rightClickLocation.Longitude.ToString();

            // Written with a dot so the invariant parse at startup reads it.
            if (latitude.Contains(",")) latitude = latitude.Replace(",", ".");
            if (longitude.Contains(",")) longitude = longitude.Replace(",", ".");

            ini.IniWriteValue("Zone", "Lat", latitude);
            ini.IniWriteValue("Zone", "Lon", longitude);

        }

        /// <summary>
        /// The first call builds a half-opaque black pin with the center image and adds it to the
        /// map; later calls only move it, and the menu item then reads as move instead of create.
        /// </summary>
        private void CreateZoneCenter(Location location)
        {
            if (zoneCenterCreated)
            {
                canvasZone.SetValue(MapLayer.PositionProperty, location);
            }
            else
            {
                canvasZone.Width = 50;
                canvasZone.Height = 80;
                canvasZone.SetValue(MapLayer.PositionProperty, location);
                canvasZone.SetValue(MapLayer.PositionOriginProperty, PositionOrigin.BottomCenter);

                System.Windows.Shapes.Path myPath = new System.Windows.Shapes.Path();
                myPath.Data = Geometry.Parse("M 0, 0 L 50, 0 50, 50 25, 80 0, 50 0, 0");
                myPath.Opacity = 0.5;
                myPath.Fill = Brushes.Black;
                myPath.Stroke = Brushes.Black;
                myPath.StrokeThickness = 2;

                Image img = new Image();
                BitmapImage ImageSource = new BitmapImage();
                ImageSource.BeginInit();
                ImageSource.UriSource = new Uri("Images/center.png", UriKind.Relative);
                ImageSource.EndInit();

                img.Source = ImageSource;
                img.Width = 50;
                img.Height = 50;

                canvasZone.Children.Add(img);
                canvasZone.Children.Add(myPath);
                map.Children.Add(canvasZone);

                zoneCenterCreated = true;
                MenuItemAddZone.Header = Properties.Resources.moveZoneCenter;
            }
        }
      
        /// <summary>
        /// Marks the event handled and turns the click's pixel position into a map coordinate for
        /// the context menu to use.
        /// </summary>
        private void map_MouseRightButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            e.Handled = true;
            Point p = e.GetPosition(map);
            previewRightClickLocation = map.ViewportPointToLocation(p);
        }
        /// <summary>
        /// Great-circle distance in km by the spherical law of cosines: the central angle in
        /// degrees × 60 × 1.1515 gives statute miles, and × 1.609344 gives km. One degree of
        /// latitude gives 60 × 1.1515 = 69.09 miles, about 111.19 km.
        /// </summary>
        private double GetDistance(Location start, Location end)
        {
            double distance;

            double theta = end.Longitude - start.Longitude;
            distance = Math.Sin(Deg2Rad(end.Latitude)) * Math.Sin(Deg2Rad(start.Latitude)) + Math.Cos(Deg2Rad(end.Latitude)) * Math.Cos(Deg2Rad(start.Latitude)) * Math.Cos(Deg2Rad(theta));
            distance = Rad2Deg(Math.Acos(distance));
            distance = distance * 60 * 1.1515;
            distance = distance * 1.609344;

            return (distance);
        }

        /// <summary>
        /// Degrees to radians for the trigonometric calls.
        /// </summary>
        private double Deg2Rad(double deg)
        {
            return (deg * Math.PI / 180.0);
        }

        /// <summary>
        /// Turns the arc cosine result back into degrees for the miles-per-degree factor.
        /// </summary>
        private double Rad2Deg(double rad)
        {
            return (rad / Math.PI * 180.0);
        }

        /// <summary>
        /// Saves the setting; LoadDB reads the checkbox itself, so hiding applies from the next
        /// refresh.
        /// </summary>
        private void chkHideOldTracks_Checked(object sender, RoutedEventArgs e)
        {


            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "HideTracks", "true");
                MessageBox.Show(Properties.Resources.settingWillBeActive);
            }

        }

        private void chkHideOldTracks_Unchecked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "HideTracks", "false");
                MessageBox.Show(Properties.Resources.settingWillBeActive);
            }

        }

        /// <summary>
        /// Clears the flag and restores the colors; the alert comes back only when
        /// CompareZoneChange sees another change.
        /// </summary>
        private void btnDisableAlert_Click(object sender, RoutedEventArgs e)
        {
            zoneAlert = false;
            btnDisableAlert.Background = Brushes.White;
            tabTrackName.Background = Brushes.White;
            lblZoneList.Background = Brushes.White;
        }

        /// <summary>
        /// Saves the alert setting once startup is done.
        /// </summary>
        private void chkAlert_Checked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "Alert", "true");
            }

        }

        /// <summary>
        /// Unchecking the alert also unchecks sound, whose own handler then saves AlertSound as
        /// false.
        /// </summary>
        private void chkAlert_Unchecked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "Alert", "false");
                chkAlertSound.IsChecked = false;
            }
        }

        /// <summary>
        /// Checking sound also checks the alert, whose handler saves Alert as true, so sound never
        /// stays on without the alert.
        /// </summary>
        private void chkAlertSound_Checked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "AlertSound", "true");
                chkAlert.IsChecked = true;
            }
        }

        /// <summary>
        /// Saves the sound setting only; the alert setting is left as it is.
        /// </summary>
        private void chkAlertSound_Unchecked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "AlertSound", "false");
            }
        }

        /// <summary>
        /// One button with three meanings. Connected: disconnect by closing the app. No request
        /// pending: confirm the key exists, then send a mapping request that may be accepted at
        /// once. Request pending: send the cancel form of the request. Eight characters is the
        /// length of every generated key, and every valid-length press starts the 15-tick cooldown.
        /// </summary>
        private void btnConnectAnother_Click(object sender, RoutedEventArgs e)
        {
            if (txtAnotherNetwork.Text.Length != 8)
            {
                MessageBox.Show(Properties.Resources.enterCorrect);

            }
            else
            {
                waitForNewRequest = true;
                // Editable again for now; the branches below lock it once a request or connection
                // exists.
                txtAnotherNetwork.IsReadOnly = false;
                if (connectedToAnotherNetwork)
                {
                    MessageBox.Show(Properties.Resources.disconnectedFromHost);
                    // Closing is the only disconnect; Window_Closing saves the settings on the way
                    // out.
                    Close();
                }
                else
                if (!connectionRequested)
                {
                    try
                    {
                        string result = "";
                        HttpWebRequest request;
                        request = WebRequest.Create("http://evvidex.example/fleetxml/checknetwork.php?auth=YOUR_AUTH_KEY&nk=" + txtAnotherNetwork.Text) as HttpWebRequest;
                        HttpWebResponse response = (HttpWebResponse)request.GetResponse();

                        Encoding enc = Encoding.ASCII;
                        using (StreamReader loResponseStream = new StreamReader(response.GetResponseStream(), enc))
                        {

                            string Result = loResponseStream.ReadToEnd();
                            Result = Result.Replace("<html><body>", "");
                            Result = Result.Replace("</body></html>", "");
                            result = Result;
                        }

                        // "available" means no network holds this key, so here any longer reply
                        // without it means the network exists.
                        if (result.Length > 1 && !result.Contains("available"))
                        {
                            HttpWebRequest request2;
                            request2 = WebRequest.Create("http://evvidex.example/fleetxml/mapping.php?auth=YOUR_AUTH_KEY&nk=" + txtNetwork.Text + "&ank=" + txtAnotherNetwork.Text + "&result=0") as HttpWebRequest;
                            HttpWebResponse response2 = (HttpWebResponse)request2.GetResponse();

                            Encoding enc2 = Encoding.ASCII;
                            using (StreamReader responseStream = new StreamReader(response2.GetResponseStream(), enc2))
                            {
                                string mappingResult = responseStream.ReadToEnd();

                                // Accepted but not yet permitted: the button becomes cancel, and
                                // the tick restores that caption after the cooldown.
                                if (mappingResult.Contains("success"))
                                {
                                    MessageBox.Show(Properties.Resources.connectionRequested);
                                    btnConnectAnotherText = Properties.Resources.cancelRequest;
                                    connectionRequested = true;
                                    txtAnotherNetwork.IsReadOnly = true;
                                }

                                // A permitted reply connects at once, with no wait for
                                // btnCheckAnotherAuth.
                                if (mappingResult.Contains("permitted"))
                                {
                                    AnotherNetworkConnectionSuccess();
                                }

                            }

                        }
                        else
                            MessageBox.Show(Properties.Resources.noNetworkFound);

                    }
                    catch
                    {

                    }
                }

                else
                {
                    try
                    {
                        HttpWebRequest request2;
                        // The result=2 form withdraws the pending request; on success the text box
                        // is cleared and unlocked.
                        request2 = WebRequest.Create("http://evvidex.example/fleetxml/mapping.php?auth=YOUR_AUTH_KEY&nk=" + txtNetwork.Text + "&ank=" + txtAnotherNetwork.Text + "&result=2") as HttpWebRequest;
                        HttpWebResponse response2 = (HttpWebResponse)request2.GetResponse();

                        Encoding enc2 = Encoding.ASCII;
                        using (StreamReader responseStream = new StreamReader(response2.GetResponseStream(), enc2))
                        {
                            string mappingResult = responseStream.ReadToEnd();

                            if (mappingResult.Contains("success"))
                            {
                                btnConnectAnotherText = Properties.Resources.connect;
                                txtAnotherNetwork.Text = "";
                                txtAnotherNetwork.IsReadOnly = false;
                                connectionRequested = false;
                            }

                        }
                    }
                    catch
                    {

                    }
                }
            }
        }

        /// <summary>
        /// Polls the request with the same result=0 form; a permitted reply connects, any other
        /// reply shows the waiting message, and a failed request is ignored. It also starts the
        /// cooldown.
        /// </summary>
        private void btnCheckAnotherAuth_Click(object sender, RoutedEventArgs e)
        {
            waitForNewRequest = true;

            try
            {
                HttpWebRequest request2;
                request2 = WebRequest.Create("http://evvidex.example/fleetxml/mapping.php?auth=YOUR_AUTH_KEY&nk=" + txtNetwork.Text + "&ank=" + txtAnotherNetwork.Text + "&result=0") as HttpWebRequest;
                HttpWebResponse response2 = (HttpWebResponse)request2.GetResponse();

                Encoding enc2 = Encoding.ASCII;
                using (StreamReader responseStream = new StreamReader(response2.GetResponseStream(), enc2))
                {
                    string mappingResult = responseStream.ReadToEnd();

                    if (mappingResult.Contains("permitted"))
                    {
                        AnotherNetworkConnectionSuccess();
                    }

                    else
                    {
                        MessageBox.Show(Properties.Resources.stillWaiting);
                    }

                }

            }
            catch
            {

            }
        }

        /// <summary>
        /// Switches the display to the other network: the buttons and labels change, the key is
        /// saved to the INI and becomes networkKeyGlobal, the own network's markers are hidden, and
        /// the renewal is checked for the new key. Removing the handler before adding it leaves one
        /// subscription when the timer had been stopped after an earlier start.
        /// </summary>
        private void AnotherNetworkConnectionSuccess()
        {
            btnConnectAnotherText = Properties.Resources.disconnect;
            btnConnectAnother.Content = Properties.Resources.disconnect;
            txtAnotherNetwork.IsReadOnly = true;
            btnCheckAnotherAuth.IsEnabled = false;
            lblAnotherNetworkConnected.Visibility = Visibility.Visible;
            lblNetworkConnected.Visibility = Visibility.Hidden;


            connectedToAnotherNetwork = true;
            connectionRequested = false;

            // The timer may be stopped, for example after CheckExpiration found the own
            // subscription expired, so it is restarted here.
            if (!dispatcherTimer.IsEnabled)
            {
                dispatcherTimer.Tick -= DispatcherTimer_Tick;
                dispatcherTimer.Tick += DispatcherTimer_Tick;
                dispatcherTimer.Interval = new TimeSpan(0, 0, 1);
                dispatcherTimer.Start();
            }

            ConnectionMessage mesaj = new ConnectionMessage();
            mesaj.message = Properties.Resources.connected + " : " + txtAnotherNetwork.Text + "\n" + Properties.Resources.mapWillRefresh;
            mesaj.ShowDialog();

            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
            ini.IniWriteValue("Network", "Another", txtAnotherNetwork.Text);
            // From the next tick on, downloads, the title and renewal checks use the other
            // network's key.
            networkKeyGlobal = txtAnotherNetwork.Text;

            foreach (Canvas can in FindVisualChildren<Canvas>(this.map))
            {
                // Opacity 0.8 marks vehicle pins; the zone marker's canvas keeps full opacity and
                // stays visible. Pins whose IDs show up in the new data become visible again in
                // LoadDB.
                if (can.Opacity == 0.8) can.Visibility = Visibility.Hidden;

            }

            // connectedToAnotherNetwork is already true, so this only updates the renewal labels
            // and does not start a second connection.
            CheckExpiration();
        }

        /// <summary>
        /// Opens the dialog for requests to this network, passing the current key, and starts the
        /// cooldown.
        /// </summary>
        private void btnCheckConnRequest_Click(object sender, RoutedEventArgs e)
        {
            waitForNewRequest = true;
            CheckConnectionRequest cr = new CheckConnectionRequest();
            cr.networkKey = networkKeyGlobal;
            cr.ShowDialog();
        }

        /// <summary>
        /// Swaps each character through a fixed one-to-one table covering the digits and letters
        /// that generated keys use, so the output has the same length; a character outside the
        /// table becomes empty and is dropped.
        /// </summary>
        private string Encrypt(string text)
        {
            string newText = "";

            for (int i = 0; i < text.Length; i++)
            {
                String item = text.Substring(i, 1);
                string rep = "";
                if (item == "a") rep = "d";
                if (item == "b") rep = "9";
                if (item == "c") rep = "g";
                if (item == "d") rep = "5";
                if (item == "e") rep = "f";
                if (item == "f") rep = "s";
                if (item == "g") rep = "w";
                if (item == "h") rep = "v";
                if (item == "k") rep = "6";
                if (item == "m") rep = "3";
                if (item == "n") rep = "4";
                if (item == "p") rep = "c";
                if (item == "q") rep = "e";
                if (item == "r") rep = "1";
                if (item == "s") rep = "a";
                if (item == "t") rep = "p";
                if (item == "u") rep = "q";
                if (item == "v") rep = "h";
                if (item == "w") rep = "8";
                if (item == "x") rep = "b";
                if (item == "y") rep = "2";
                if (item == "z") rep = "y";
                if (item == "1") rep = "t";
                if (item == "2") rep = "7";
                if (item == "3") rep = "k";
                if (item == "4") rep = "x";
                if (item == "5") rep = "u";
                if (item == "6") rep = "r";
                if (item == "7") rep = "m";
                if (item == "8") rep = "n";
                if (item == "9") rep = "z";
                newText = newText + rep;
            }

            return newText;
        }

        /// <summary>
        /// Applies the reverse of Encrypt's table, so Decrypt(Encrypt(k)) returns k for every
        /// generated key; an unknown character is dropped.
        /// </summary>
        private string Decrypt(string text)
        {
            string newText = "";

            for (int i = 0; i < text.Length; i++)
            {
                String item = text.Substring(i, 1);
                string rep = "";
                if (item == "d") rep = "a";
                if (item == "9") rep = "b";
                if (item == "g") rep = "c";
                if (item == "5") rep = "d";
                if (item == "f") rep = "e";
                if (item == "s") rep = "f";
                if (item == "w") rep = "g";
                if (item == "v") rep = "h";
                if (item == "6") rep = "k";
                if (item == "3") rep = "m";
                if (item == "4") rep = "n";
                if (item == "c") rep = "p";
                if (item == "e") rep = "q";
                if (item == "1") rep = "r";
                if (item == "a") rep = "s";
                if (item == "p") rep = "t";
                if (item == "q") rep = "u";
                if (item == "h") rep = "v";
                if (item == "8") rep = "w";
                if (item == "b") rep = "x";
                if (item == "2") rep = "y";
                if (item == "y") rep = "z";
                if (item == "t") rep = "1";
                if (item == "7") rep = "2";
                if (item == "k") rep = "3";
                if (item == "x") rep = "4";
                if (item == "u") rep = "5";
                if (item == "r") rep = "6";
                if (item == "m") rep = "7";
                if (item == "n") rep = "8";
                if (item == "z") rep = "9";
                newText = newText + rep;
            }

            return newText;
        }

        /// <summary>
        /// Opens the help document with the system's default handler; a failure to launch is
        /// ignored.
        /// </summary>
        private void btnHelp_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                System.Diagnostics.Process.Start("http://www.evvidex.example/help/fleetlocator.pdf");
            }
            catch
            {

            }

        }

        /// <summary>
        /// Opens the renewal page with the default handler; a failure to launch is ignored.
        /// </summary>
        private void btnRenewalLink_Click(object sender, RoutedEventArgs e)
        {

            try
            {
                System.Diagnostics.Process.Start("http://www.evvidex.example/fleetlocator");
            }
            catch
            {

            }


        }

        /// <summary>
        /// Same comparison as at startup, but the dialog opens either way, with versionNew telling
        /// it which message to show; a failed check shows nothing.
        /// </summary>
        private void btnCheckForUpdate_Click(object sender, RoutedEventArgs e)
        {
            try
            {

                XmlDocument document = new XmlDocument();
                document.Load("http://www.evvidex.example/versionfleetlocator.xml");

                XmlNodeList versionNodes = document.GetElementsByTagName("version");

                if (Assembly.GetExecutingAssembly().GetName().Version.ToString() == versionNodes[0].InnerText)
                {

                    CheckUpdate check = new CheckUpdate();

                    check.versionNew = false;
                    check.ShowDialog();



                }
                else
                {
                    CheckUpdate check = new CheckUpdate();
                    check.versionNew = true;
                    check.ShowDialog();

                }


            }
            catch
            {


            }

        }

        /// <summary>
        /// Saves a local name for the selected unique ID in Names.ini; LoadDB shows it from the
        /// next refresh when assigned names are chosen.
        /// </summary>
        private void btnAssignName_Click(object sender, RoutedEventArgs e)
        {
            if (lblUniqueWillBeAssigned.Text == "" )
            {
                MessageBox.Show(Properties.Resources.chooseOneTrack);
            }
            else
            if (txtAssignName.Text == "")
            {
                MessageBox.Show(Properties.Resources.enterAssigned);
            }

            else
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Names.ini");
                ini.IniWriteValue("Names", lblUniqueWillBeAssigned.Text, txtAssignName.Text);
                MessageBox.Show(Properties.Resources.nameWillActive);
            }
        }

        /// <summary>
        /// Copies the selected row's unique ID into the assign label. When LoadDB clears the grid
        /// the selection becomes null; the exception is caught and the label keeps its last ID.
        /// </summary>
        private void dgridNetwork_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                var item = dgridNetwork.SelectedItem;
                lblUniqueWillBeAssigned.Text = GetValueFromObject(item.ToString(), "UniqueID");
            }
            catch
            {

            }
        }

        /// <summary>
        /// Saves the display-name choice; LoadDB reads the radio button itself, so labels switch on
        /// the next refresh.
        /// </summary>
        private void radioDisplayName_Checked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "UseDisplayName", "true");
                MessageBox.Show(Properties.Resources.settingWillBeActive);
            }

        }

        /// <summary>
        /// Saves the assigned-name choice, which LoadDB applies on the next refresh.
        /// </summary>
        private void radioAssignedName_Checked(object sender, RoutedEventArgs e)
        {
            if (windowLoaded)
            {
                Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");
                ini.IniWriteValue("Settings", "UseDisplayName", "false");
                MessageBox.Show(Properties.Resources.settingWillBeActive);
            }
        }

        /// <summary>
        /// A click on the expiry warning hides it until the next renewal check shows it again.
        /// </summary>
        private void lblWillExpire_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            lblWillExpire.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Maps item value "1" to en and "2" to tr; Window_Loaded reads the setting, so it applies
        /// after a restart.
        /// </summary>
        private void cboxLanguage_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            Ini.IniFile ini = new Ini.IniFile(Environment.GetFolderPath(Environment.SpecialFolder.Personal).ToString() + "\\Fleet Locator\\Settings.ini");

            if (cboxLanguage.SelectedValue.ToString() == "1") ini.IniWriteValue("Settings", "Language", "en");
            if (cboxLanguage.SelectedValue.ToString() == "2") ini.IniWriteValue("Settings","Language","tr");

            MessageBox.Show(Properties.Resources.restartApp);
        }

    }
}
