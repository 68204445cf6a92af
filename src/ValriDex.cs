/*
 * Runs a tray-resident form that hosts a Thrift server for a library and advertises it on the
 * local network. The constructor starts several background threads: a removable-drive watcher that
 * triggers WiredSync, the server thread that picks a port and serves requests, a periodic UDP
 * broadcaster, and one UDP listener per IPv4 address that answers "TS " requests. The server
 * thread publishes its chosen port through the shared port field. The broadcaster and listeners
 * read that field when they build their "name|address:port" payloads, and the settings dialog
 * reuses it when re-registering Bonjour. Closing from the tray menu or by a system shutdown stops
 * everything and exits the process; any other close only hides the window.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using System.IO;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using log4net;
using Bonjour;
using Thrift.Server;
using Thrift.Protocol;
using Thrift.Transport;
using System.Reflection;
using AppLimit.NetSparkle;
using System.Diagnostics;

namespace ValriDex
{
    public class ValriDex : Form
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(ValriDex));

        /// <summary>
        /// Passed to TServerSocket as the client timeout for accepted connections.
        /// </summary>
        private const int SERVER_SOCKET_TIMEOUT = 90000;
        private const string AUTOSTART_REGISTRY_KEY_PATH = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string AUTOSTART_KEY_NAME = "ValriDex";
        /// <summary>
        /// UDP port that the per-address listeners bind to while they wait for "TS " requests.
        /// </summary>
        private const int HTC_LISTEN_PORT = 11044;
        /// <summary>
        /// Destination port for both the periodic subnet broadcasts and the direct replies to "TS "
        /// requests.
        /// </summary>
        private const int BROADCAST_RESPONSE_PORT = 11028;
        /// <summary>
        /// getOpenPort scans from STARTPORT up to but excluding ENDPORT, so the automatic range is
        /// 9090–9119.
        /// </summary>
        private const int STARTPORT = 9090;
        private const int ENDPORT = 9120;

        /// <summary>
        /// Shared stop flag for every background loop; it is cleared only in ValriDex_FormClosing.
        /// </summary>
        private bool running = true;
        /// <summary>
        /// When true, ValriDex_FormClosing tears down and exits the process instead of hiding the
        /// window.
        /// </summary>
        private bool closeOk = false;
        private bool disablemDns;
        private Thread serverWorker;
        private Thread driveMonitor;
        private Thread bonjourbackup;
        private Thread htcBroadcastPing;
        private TServer server;
        private DNSSDService bonjourService;
        private DNSSDService bonjourRegistrar;
        /// <summary>
        /// Written by serverThread once a port is chosen and read by the broadcast, reply and
        /// re-registration code; it stays 0 until then.
        /// </summary>
        private int port;
        private Sparkle _sparkle;

        private IContainer components;
        private Label label1;
        private ContextMenuStrip contextMenuStrip1;
        private NotifyIcon notifyIcon1;
        private ToolStripMenuItem closeToolStripMenuItem;
        private Button closeButton;
        private Button okButton;
        private TextBox libraryNameTextBox;
        private ToolStripMenuItem settingsToolStripMenuItem;
        private ToolStripSeparator toolStripSeparator1;
        private TextBox passwordTextBox;
        private Label label2;
        private Label label3;
        private Label listeningLabel;
        private Label itunesVersionLabel;
        private CheckBox autoStartCheckBox;

		/// <summary>
		/// Matches setPort's signature so that setPort can re-invoke itself on the UI thread
		/// through BeginInvoke.
		/// </summary>
		public delegate void setPortDelegate(int port);

        public ValriDex()
        {
            
            Log.Info("Starting ValriDex version " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
			 _sparkle = new Sparkle("https://www.update-host.example/netsparkle/versioninfo.xml");
            _sparkle.HideReleaseNotes = true;
			_sparkle.StartLoop(true);


            
            InitializeComponent();

            driveMonitor = new Thread(driveMountThread);
            driveMonitor.IsBackground = true;
            driveMonitor.Priority = ThreadPriority.Lowest;
            driveMonitor.Start();

            // If the Bonjour COM class can't be created, mDNS is disabled for the whole run, and
            // only the UDP broadcasts and the "TS " replies advertise the server.
            try
            {
                bonjourService = new DNSSDServiceClass();
            }
            catch (Exception ex)
            {
                Log.Error("Exception checking for Bonjour service", ex);
                Log.Info(ex.StackTrace);
                disablemDns = true;
            }

            // Started after the Bonjour probe because serverThread reads disablemDns and
            // bonjourService to decide whether to register.
            startThread();

            bonjourbackup = new Thread(broadcastThread);
            bonjourbackup.IsBackground = true;
            bonjourbackup.Priority = ThreadPriority.Lowest;
            bonjourbackup.Start();

            libraryNameTextBox.Text = Settings.LibraryName;

            // begin listening for HTC broadcast pings
            htcBroadcastPing = new Thread(htcBroadcastListener);
            htcBroadcastPing.IsBackground = true;
            htcBroadcastPing.Priority = ThreadPriority.Lowest;
            htcBroadcastPing.Start();

            Log.Info("ValriDex ctor complete");
        }

		private void startThread()
		{
			serverWorker = new Thread(serverThread);
			serverWorker.IsBackground = true;
			serverWorker.Priority = ThreadPriority.Lowest;
			serverWorker.Start();
		}

		/// <summary>
		/// Keeps the form invisible, even when the framework asks to show it at startup, until
		/// openSettingsWindow sets this flag.
		/// </summary>
		private bool allowshowdisplay = false;
		protected override void SetVisibleCore(bool value)
		{
			// While the flag is false this always passes false, so requests to show the window are
			// ignored.
			base.SetVisibleCore(allowshowdisplay ? value : allowshowdisplay);
		}

        // listen for pings from HTC phones
        private void htcBroadcastListener()
        {
            try
            {
                // One listener thread is started per IPv4 address of the host, and each binds only
                // to its own address.
                IPHostEntry host = Dns.GetHostEntry(Dns.GetHostName());
                IPAddress[] addresses = host.AddressList;
                foreach (IPAddress ip in addresses)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        Thread listener = new Thread(portListener);
                        listener.IsBackground = true;
                        listener.Priority = ThreadPriority.Lowest;
                        listener.Start(ip);
                    }
                }
            }
            catch (SocketException socketException)
            {
                Log.Error("SocketException Error trying to start htc pingger. SocketException.ErrorCode: " + socketException.ErrorCode, socketException);
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to start htc pingger", ex);
            }
        }

        /// <summary>
        /// Receives datagrams on one local address. For a message of the form "TS &lt;ipv4&gt;", it
        /// sends the library name, this address and the server port to &lt;ipv4&gt; on
        /// BROADCAST_RESPONSE_PORT.
        /// </summary>
        private void portListener(object startIpAddress)
        {
            IPAddress startIp = (IPAddress)startIpAddress;

            try
            {
                IPEndPoint ip = new IPEndPoint(startIp, HTC_LISTEN_PORT);
                UdpClient udpListener = new UdpClient(ip);
                Log.Info("listening for htc backup ping on IP address : "+startIp.ToString());
                // Receive overwrites this endpoint with the sender's address; the reply target
                // comes from the message text instead.
                IPEndPoint receiveIp = new IPEndPoint(startIp, HTC_LISTEN_PORT);

                // Receive blocks, so running is checked only after each datagram arrives;
                // exceptions from parsing or sending are logged and the loop keeps going.
                while (running)
                {
                    try
                    {
                        byte[] receiveBytes = udpListener.Receive(ref receiveIp);
                        string receiveString = Encoding.ASCII.GetString(receiveBytes);
                        Log.Info("Received HTC ping: " + receiveString);
                        if (receiveString.StartsWith("TS "))
                        {
                            String string_IP = startIp.ToString();

                            using (Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp))
                            {
                                // Everything after the first three characters must parse as an IP
                                // address; otherwise Parse throws, the error is logged, and the
                                // request gets no reply.
                                IPEndPoint sendipe = new IPEndPoint(IPAddress.Parse(receiveString.Substring(3)), BROADCAST_RESPONSE_PORT);

                                Log.Info("Sending backup HTC ping for address " + string_IP);

                                Byte[] sendBytes = Encoding.ASCII.GetBytes(Settings.LibraryName
                                    + "|" + string_IP + ":" + port + "\0");

                                client.SendTo(sendBytes, sendipe);
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log.Error("Error sending HTC ping", ex);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error trying to start htc pingger", ex);
            }
        }

        /// <summary>
        /// Every 10 seconds, sends the same name|address:port payload to the directed broadcast
        /// address of each IPv4 interface that has a subnet mask.
        /// </summary>
        private void broadcastThread()
        {
            while (running)
            {
                try
                {
                    //compute broadcast mask
                    foreach (NetworkInterface ni in NetworkInterface.GetAllNetworkInterfaces())
                    {
                        IPInterfaceProperties ipinterface = ni.GetIPProperties();

                        // only get ipv4 interfaces
                        foreach (UnicastIPAddressInformation unicastAddress in ipinterface.UnicastAddresses)
                        {
                            if (unicastAddress.Address.AddressFamily == AddressFamily.InterNetwork
                                && unicastAddress.IPv4Mask != null)
                            {
                                String string_IP = unicastAddress.Address.ToString();

                                Socket client = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
                                client.EnableBroadcast = true;

                                byte[] ipbytes = unicastAddress.Address.GetAddressBytes();

                                byte[] subnetmaskbytes = unicastAddress.IPv4Mask.GetAddressBytes();

                                byte[] broadcastip = new byte[4];

                                for (int i = 0; i < 4; i++)
                                {
                                    broadcastip[i] = (byte)(ipbytes[i] | ~(subnetmaskbytes[i]));
                                }

                                IPAddress fullbroadcastip = new IPAddress(broadcastip);

                                IPEndPoint ipe = new IPEndPoint(fullbroadcastip, BROADCAST_RESPONSE_PORT);

                                Byte[] sendBytes = Encoding.ASCII.GetBytes(Settings.LibraryName
                                    + "|" + string_IP + ":" + port + "\0");

                                using (client)
                                {
                                    client.SendTo(sendBytes, ipe);
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // A failure on any interface aborts the rest of that pass; the next pass
                    // starts after the sleep.
                    Log.Error("Error sending ping", ex);
                }

                Thread.Sleep(10 * 1000);
            }
        }

        /// <summary>
        /// Once a minute, looks for a ready removable drive holding Music\ValriDex\wiredsync.dat
        /// under its root and runs a WiredSync with that file.
        /// </summary>
        private void driveMountThread()
        {
            while (running)
            {
                try
                {
                    foreach (DriveInfo drive in DriveInfo.GetDrives())
                    {
                        // Drives whose names start with A or B are skipped before DriveType or
                        // IsReady are queried.
                        if (drive.Name.ToLower().StartsWith("a")
                            || drive.Name.ToLower().StartsWith("b"))
                        {
                            continue;
                        }

                        // Each drive has its own try, so an error reading one drive doesn't stop
                        // the check of the others.
                        try
                        {
                            if (drive.DriveType == DriveType.Removable && drive.IsReady)
                            {
                                DirectoryInfo valriDexDir = new DirectoryInfo(Path.Combine(drive.RootDirectory.FullName, "Music"+Path.DirectorySeparatorChar+AUTOSTART_KEY_NAME));
                                FileInfo wiredFile = new FileInfo(Path.Combine(valriDexDir.FullName, "wiredsync.dat"));
                                if (valriDexDir.Exists && wiredFile.Exists)
                                {
                                    Log.Debug("ValriDexDirectory exists");
                                    WiredSync wSync = new WiredSync(wiredFile);
                                    wSync.DoSync();
                                    // At most one drive is synced per pass; any later matching
                                    // drive is left for a later pass.
                                    break;
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.Error("Error looking at drive " + drive.Name, ex);
                        }
                    }
                }
                catch (Exception ex)
                {
                    Log.Error("Error running drive monitor", ex);
                }
                Thread.Sleep(60 * 1000);
            }
        }

        /// <summary>
        /// Returns the port to serve on, or 0 if none is free. A ManualPort other than "0" is tried
        /// first. If it fails to parse or is in use, the code falls back to scanning
        /// STARTPORT..ENDPORT-1 and takes the first free port.
        /// </summary>
        int getOpenPort()
        {
            int port;
            if (Settings.ManualPort != "0") {
                if (!Int32.TryParse(Settings.ManualPort, out port)) {
                    Log.Error("Invalid port parsed from "+Settings.ManualPort);
                } else {
                    if (isPortAvailable(port)) {
                        Log.Info("Manually using port "+port);
                        return port;
                    }
                }
            }
            
            for (port = STARTPORT; port < ENDPORT; port++)
            {
                if (isPortAvailable(port))
                {
                    break;
                }
            }

            // The loop ends with port == ENDPORT only when every port in the range was busy.
            if (port == ENDPORT)
            {
                //not found
                return 0;
            }

            return port;
        }

        /// <summary>
        /// A port counts as taken if any active TCP or UDP listener on any local address uses it;
        /// the UDP list is skipped once a TCP match is found.
        /// </summary>
        bool isPortAvailable(int port)
        {
            bool available = true;

            IPGlobalProperties iproperty = IPGlobalProperties.GetIPGlobalProperties();

            //test for tcp
            IPEndPoint[] ips = iproperty.GetActiveTcpListeners();
            foreach (IPEndPoint ipe in ips)
            {
                if (ipe.Port == port)
                {
                    available = false;
                    break;
                }
            }

            if (available)
            {
                //test for udp
                ips = iproperty.GetActiveUdpListeners();
                foreach (IPEndPoint ipe in ips)
                {
                    if (ipe.Port == port)
                    {
                        available = false;
                        break;
                    }
                }
            }

            return available;
        }

        /// <summary>
        /// Runs on serverWorker. It binds the listener, shows the port, registers mDNS and then
        /// blocks in Serve until the server stops.
        /// </summary>
        private void serverThread()
        {
            try
            {
                //find first open port
                port = getOpenPort();
                if (port == 0)
                {
                    Log.Error("Unable to find an open port");
                    throw new Exception("Unable to find open port");
                }

                ValriDexServerHandler handler = new ValriDexServerHandler();
                ValriDexServer.Processor processor = new ValriDexServer.Processor(handler);

                TcpListener listener = new TcpListener(IPAddress.Any, port);
                TServerTransport serverTransport = new TServerSocket(listener, SERVER_SOCKET_TIMEOUT);
                Log.Info("Starting TCP listener on port "+port);
                // The listener is started before setPort and registerMDNS, so the port is bound by
                // the time it is shown or advertised.
                listener.Start();
                setPort(port);
                if (!disablemDns && bonjourService != null)
                {
                    Log.Info("Registering mdns service with port "+port);
                    registerMDNS(port);
                }

                server = new TThreadedServer(processor, serverTransport, new TTransportFactory(), new TBinaryProtocol.Factory(true, true));
                server.Serve();
            }
            catch (Exception ex)
            {
                Log.Error("Error running server", ex);
                // On any startup or serving error, the server and the mDNS registration are
                // stopped, the error is shown in a message box, and the whole process exits.
                if (server != null)
                {
                    server.Stop();
                    server = null;
                }
                if (bonjourRegistrar != null)
                {
                    bonjourRegistrar.Stop();
                    bonjourRegistrar = null;
                }
                MessageBox.Show(string.Format(Strings.ErrorRunningServer, ex.Message), Strings.ErrorRunningServer, MessageBoxButtons.OK, MessageBoxIcon.Error);
                Environment.Exit(0);
            }

            Log.Info("Server stopped");
        }

        /// <summary>
        /// Publishes the library name as a _valridex._tcp service on the given port on all
        /// interfaces. On failure bonjourRegistrar is left null, so later stop calls skip it.
        /// </summary>
        private void registerMDNS(int port)
        {
            try
            {
                if (!disablemDns && bonjourService != null)
                {
                    bonjourRegistrar = bonjourService.Register(0, 0, Settings.LibraryName,
                        "_valridex._tcp", null, null, (ushort)port, null, null);
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error registering bonjour service", ex);
                bonjourRegistrar = null;
            }
        }

        /// <summary>
        /// Safe to call from any thread: off the UI thread it queues itself onto the label's thread
        /// with BeginInvoke and returns without waiting.
        /// </summary>
        public void setPort(int port)
        {
            if (listeningLabel.InvokeRequired)
            {
            	listeningLabel.BeginInvoke(new setPortDelegate(setPort), new object[]{port});
            } else {
  	            listeningLabel.Text = string.Format(Strings.ListeningPort, port);
            }
        }

        /// <summary>
        /// Sets closeOk before calling the closing handler directly, so the handler takes the
        /// shutdown path even though CloseReason.None wouldn't trigger it.
        /// </summary>
        private void closeToolStripMenuItem_Click(object sender, EventArgs e)
        {
                closeOk = true;
			ValriDex_FormClosing(sender, new FormClosingEventArgs(CloseReason.None, false));
            
        }

        private void notifyIcon1_MouseDoubleClick(object sender, MouseEventArgs e)
        {
            openSettingsWindow();
        }

        /// <summary>
        /// Only an explicit tray-menu exit, Application.Exit, Task Manager or Windows shutdown end
        /// the process; any other close is cancelled and just hides the window.
        /// </summary>
        private void ValriDex_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.ApplicationExitCall ||
                e.CloseReason == CloseReason.TaskManagerClosing ||
                e.CloseReason == CloseReason.WindowsShutDown)
            {
                closeOk = true;
            }
            if (closeOk)
            {
                if (bonjourRegistrar != null)
                {
                    bonjourRegistrar.Stop();
                    bonjourRegistrar = null;
                }
                if (server != null)
                {
                    server.Stop();
                }
                // Clearing running lets the background loops end, but Environment.Exit terminates
                // the process right after without waiting for them.
                running = false;
                Hide();
                notifyIcon1.Visible = false;
                Application.DoEvents();
                Environment.Exit(0);
            }
            else
            {
                e.Cancel = true;
                // Discards unsaved edits so the next opening of the dialog starts from the stored
                // name.
                libraryNameTextBox.Text = Settings.LibraryName;
                ShowInTaskbar = false;
                Hide();
            }
        }

        private void closeButton_Click(object sender, EventArgs e)
        {
            libraryNameTextBox.Text = Settings.LibraryName;
            ShowInTaskbar = false;
            Hide();
        }

        /// <summary>
        /// An empty or unchanged trimmed name leaves the library name alone. A new name is saved
        /// and re-registered with mDNS on the current port. The autostart choice and the password
        /// are always saved.
        /// </summary>
        private void okButton_Click(object sender, EventArgs e)
        {
            if (libraryNameTextBox.Text.Trim().Length > 0)
            {
                string newLibraryName = libraryNameTextBox.Text.Trim();
                if (newLibraryName != Settings.LibraryName)
                {
                    Settings.LibraryName = libraryNameTextBox.Text.Trim();
                    if (!disablemDns)
                    {
                        //re-register
                        if (bonjourRegistrar != null)
                        {
                            // The old registration is stopped first so the service isn't
                            // advertised under both names.
                            bonjourRegistrar.Stop();
                        }
                        registerMDNS(port);
                    }
                }
            }
            SetUserAutoStart(autoStartCheckBox.Checked);
            Settings.Password = passwordTextBox.Text;
            ShowInTaskbar = false;
            Hide();
        }

        /// <summary>
        /// Refreshes every field from stored settings, unlocks SetVisibleCore through
        /// allowshowdisplay, and shows the window restored and in the taskbar.
        /// </summary>
        private void openSettingsWindow()
        {
            libraryNameTextBox.Text = Settings.LibraryName;
            passwordTextBox.Text = Settings.Password;
            autoStartCheckBox.Checked = IsUserAutoStartSet();
            allowshowdisplay = true;
            Show();
            // The version is looked up only the first time the dialog opens; after that the
            // label's text serves as the cached value.
            if (itunesVersionLabel.Text == "")
            {
                itunesVersionLabel.Text =  string.Format(Strings.ItunesVersion, 
                    ITunesHelperFactory.GetHelper().GetItunesVersion());
            }
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
        }

        private void settingsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            openSettingsWindow();
        }

        /// <summary>
        /// Autostart counts as set when the current user's Run key has a non-empty value named
        /// ValriDex.
        /// </summary>
        private bool IsUserAutoStartSet()
        {
            using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_KEY_PATH))
            {
                return !String.IsNullOrEmpty((string)rk.GetValue(AUTOSTART_KEY_NAME, null));
            }
        }

        /// <summary>
        /// Enabling writes the running executable's path under the Run key; disabling deletes the
        /// value only if it exists. Errors are logged and the checkbox state is not reverted.
        /// </summary>
        private void SetUserAutoStart(bool enable)
        {
            try
            {
                if (enable)
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_KEY_PATH, true))
                    {
                        rk.SetValue(AUTOSTART_KEY_NAME, Application.ExecutablePath);
                    }
                }
                else
                {
                    using (RegistryKey rk = Registry.CurrentUser.OpenSubKey(AUTOSTART_REGISTRY_KEY_PATH, true))
                    {
                        if (rk.GetValue(AUTOSTART_KEY_NAME, null) != null)
                        {
                            rk.DeleteValue(AUTOSTART_KEY_NAME);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("Error setting the user autostart value", ex);
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the controls from resources. The form starts minimized and out of the taskbar,
        /// Enter maps to okButton, Escape maps to closeButton, and the tray icon's menu and
        /// double-click open settings or exit.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(ValriDex));
            label1 = new Label();
            contextMenuStrip1 = new ContextMenuStrip(components);
            settingsToolStripMenuItem = new ToolStripMenuItem();
            toolStripSeparator1 = new ToolStripSeparator();
            closeToolStripMenuItem = new ToolStripMenuItem();
            notifyIcon1 = new NotifyIcon(components);
            closeButton = new Button();
            okButton = new Button();
            libraryNameTextBox = new TextBox();
            passwordTextBox = new TextBox();
            label2 = new Label();
            label3 = new Label();
            listeningLabel = new Label();
            itunesVersionLabel = new Label();
            autoStartCheckBox = new CheckBox();
            contextMenuStrip1.SuspendLayout();
            SuspendLayout();
            // 
            // label1
            // 
            resources.ApplyResources(label1, "label1");
            label1.Name = "label1";
            // 
            // contextMenuStrip1
            // 
            resources.ApplyResources(contextMenuStrip1, "contextMenuStrip1");
            contextMenuStrip1.Items.AddRange(new ToolStripItem[] {
                settingsToolStripMenuItem,
                toolStripSeparator1,
                closeToolStripMenuItem});
            contextMenuStrip1.Name = "contextMenuStrip1";
            // 
            // settingsToolStripMenuItem
            // 
            resources.ApplyResources(settingsToolStripMenuItem, "settingsToolStripMenuItem");
            settingsToolStripMenuItem.Name = "settingsToolStripMenuItem";
            settingsToolStripMenuItem.Click += new EventHandler(settingsToolStripMenuItem_Click);
            // 
            // toolStripSeparator1
            // 
            resources.ApplyResources(toolStripSeparator1, "toolStripSeparator1");
            toolStripSeparator1.Name = "toolStripSeparator1";
            // 
            // closeToolStripMenuItem
            // 
            resources.ApplyResources(closeToolStripMenuItem, "closeToolStripMenuItem");
            closeToolStripMenuItem.Name = "closeToolStripMenuItem";
            closeToolStripMenuItem.Click += new EventHandler(closeToolStripMenuItem_Click);
            // 
            // notifyIcon1
            // 
            resources.ApplyResources(notifyIcon1, "notifyIcon1");
            notifyIcon1.ContextMenuStrip = contextMenuStrip1;
            notifyIcon1.MouseDoubleClick += new MouseEventHandler(notifyIcon1_MouseDoubleClick);
            // 
            // closeButton
            // 
            resources.ApplyResources(closeButton, "closeButton");
            closeButton.DialogResult = DialogResult.Cancel;
            closeButton.Name = "closeButton";
            closeButton.UseVisualStyleBackColor = true;
            closeButton.Click += new EventHandler(closeButton_Click);
            // 
            // okButton
            // 
            resources.ApplyResources(okButton, "okButton");
            okButton.Name = "okButton";
            okButton.UseVisualStyleBackColor = true;
            okButton.Click += new EventHandler(okButton_Click);
            // 
            // libraryNameTextBox
            // 
            resources.ApplyResources(libraryNameTextBox, "libraryNameTextBox");
            libraryNameTextBox.Name = "libraryNameTextBox";
            // 
            // passwordTextBox
            // 
            resources.ApplyResources(passwordTextBox, "passwordTextBox");
            passwordTextBox.Name = "passwordTextBox";
            // 
            // label2
            // 
            resources.ApplyResources(label2, "label2");
            label2.Name = "label2";
            // 
            // label3
            // 
            resources.ApplyResources(label3, "label3");
            label3.Name = "label3";
            // 
            // listeningLabel
            // 
            resources.ApplyResources(listeningLabel, "listeningLabel");
            listeningLabel.Name = "listeningLabel";
            // 
            // itunesVersionLabel
            // 
            resources.ApplyResources(itunesVersionLabel, "itunesVersionLabel");
            itunesVersionLabel.Name = "itunesVersionLabel";
            // 
            // autoStartCheckBox
            // 
            resources.ApplyResources(autoStartCheckBox, "autoStartCheckBox");
            autoStartCheckBox.Name = "autoStartCheckBox";
            autoStartCheckBox.UseVisualStyleBackColor = true;
            // 
            // ValriDex
            // 
            AcceptButton = okButton;
            resources.ApplyResources(this, "$this");
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = closeButton;
            Controls.Add(autoStartCheckBox);
            Controls.Add(itunesVersionLabel);
            Controls.Add(listeningLabel);
            Controls.Add(label3);
            Controls.Add(passwordTextBox);
            Controls.Add(libraryNameTextBox);
            Controls.Add(okButton);
            Controls.Add(closeButton);
            Controls.Add(label1);
            Controls.Add(label2);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            Name = "ValriDex";
            ShowInTaskbar = false;
            WindowState = FormWindowState.Minimized;
            FormClosing += new FormClosingEventHandler(ValriDex_FormClosing);
            contextMenuStrip1.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
