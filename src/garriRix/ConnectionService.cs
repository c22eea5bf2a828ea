/*
 * Dials VPN connections either through Windows RAS (PPTP and L2TP, via DotRas) or through an
 * OpenVPN user-space connection, and reports the outcome to a client over WCF duplex callbacks.
 * Connect picks the path by connection type. The RAS path adds or reuses a phonebook entry, dials
 * it asynchronously and binds a RasConnectionWatcher to the dial handle; the watcher's events set
 * the static status flags and invoke the subscribed callbacks. The OpenVPN path downloads a CA
 * certificate and a config, writes them with a credentials file into an OVPNConfig folder beside
 * the OpenVPN executable, and follows the connection's state changes. The flags, callbacks,
 * dialer, watcher and OpenVPN connection are static, so they are shared by every instance, and a
 * client must call the Subscribe methods before any event can reach it.
 */
using DotRas;
using Newtonsoft.Json;
using OpenVPN;
using OpenVPN.States;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Security.Cryptography.X509Certificates;
using System.ServiceModel;
using System.Threading.Tasks;
using CallaTro;
using CallaTro.Helpers;
using CallaTro.Models;

namespace garriRix
{
    /// <summary>
    /// Single concurrency limits WCF calls to one thread per instance; the RAS and OpenVPN event
    /// handlers below also write the same static flags.
    /// </summary>
    [ServiceBehavior(ConcurrencyMode = ConcurrencyMode.Single)]
    class ConnectionService : IConnection
    {
        /// <summary>
        /// Read by IsConnected and IsConnecting. Connect sets the connecting flag; the connected
        /// handlers set the connected flag; the cancel, error, timeout and disconnect handlers
        /// clear both.
        /// </summary>
        public static bool IsConnectedStatus = false;
        public static bool IsConnectingStatus = false;
        /// <summary>
        /// Set by the Subscribe methods and null until then. Some call sites check for null, others
        /// rely on a surrounding catch to absorb the call.
        /// </summary>
        private static Action connectedEvent;
        private static Action disconnectedEvent;
        private static Action connectionFailedEvent;
        public VPNConnection connection;
        public UserInformation _userInfo;
        private TigerServer server;
        /// <summary>
        /// Static so the static DisconnectAll can read the dialed entry name and hang it up. Each
        /// RAS dial replaces it.
        /// </summary>
        private static RasDialer rasDialer;
        private RasPhoneBook rasPhoneBook;
        private RasHandle rasHandle;
        private RasEntry currentEntry;
        /// <summary>
        /// DisconnectAll uses a non-null value to know an OpenVPN session exists, and sets it back
        /// to null after disconnecting.
        /// </summary>
        public static OpenVPN.Connection m_vpn;
        public string cfgPath;
        public string certPath;
        /// <summary>
        /// Set on each Connect. Its directory is the root of the OVPNConfig folder, which holds the
        /// config, certificate, password file and log.
        /// </summary>
        private static string openvpnpath;
        /// <summary>
        /// Disposed and recreated on each Connect, so events from an earlier dial's watcher stop.
        /// </summary>
        public static RasConnectionWatcher watcher;
        private string phb_path = null;

        /// <summary>
        /// Opens the default phonebook and loads the current user. A failure to load the user is
        /// only logged, which leaves _userInfo null for the dialing and password-file steps that
        /// read it.
        /// </summary>
        private ConnectionService()
        {
            InitPhoneBook();
           
            try
            {
                _userInfo = UserInformation.GetCurrentUserInfo();
            }
            catch (Exception ex)
            { LogWriter.WriteErrorToLog(ex); }

        }
        /// <summary>
        /// Any exception is swallowed, so a phonebook that failed to open only shows up later, when
        /// AddToPhonebook or ConnectToVPN use it.
        /// </summary>
        private void InitPhoneBook()
        {
            try
            {
                rasPhoneBook = new RasPhoneBook();
                rasPhoneBook.Open();
            }
            catch (Exception) { }
        }
        /// <summary>
        /// Removes the entries this service created from the default phonebook. DisconnectAll calls
        /// it once no active connection with the dialed name remains.
        /// </summary>
        public static void CleanPhbk()
        {
            RasPhoneBook rasPhoneBook = new RasPhoneBook();
            rasPhoneBook.Open();

            // Matches are collected first and removed afterwards, because removing from the
            // collection while iterating it would break the enumeration.
            List<RasEntry> entriesToDelete = new List<RasEntry>();
            foreach (RasEntry entry in rasPhoneBook.Entries)
            {
                // Entry names are built in ConnectViaDotRas as host plus "-PPTP" or "-L2TP", so
                // this matches them only when the host name contains one of these fixed markers.
                if (entry.Name.Contains("vpnservice.example-PPTP") || entry.Name.Contains("vpnservice.example-L2TP"))
                {
                    entriesToDelete.Add(entry);
                }
            }
            foreach (RasEntry rasEntry in entriesToDelete)
                rasPhoneBook.Entries.Remove(rasEntry);
            rasPhoneBook.Dispose();
        }
        public  bool IsConnected()
        {
            return IsConnectedStatus;
        }
        public  bool IsConnecting()
        {
            return IsConnectingStatus;
        }
        /// <summary>
        /// Returns true as soon as dialing has started, not when the tunnel is up; the real outcome
        /// arrives through the callbacks. An existing connection is dropped first, ignoring any
        /// error. A null server fires the failure callback and returns false. The mtu argument is
        /// used only on the RAS paths.
        /// </summary>
        public  bool Connect(TigerServer server, int connectionType, OVPNConnectionProtocol ovpnProtocol,
       string openvpnpath = "", int mtu = 1396)
        {
            try
            {
                if (IsConnectedStatus)
                    Disconnect();
            }
            catch
            {

            }
            if (server != null)
            {
                this.server = server;
                ConnectionService.openvpnpath = openvpnpath;
                IsConnectingStatus = true;
                // Disposing the old watcher keeps its events from reaching this dial. Begin
                // attaches handlers to the new one.
                watcher?.Dispose();
                watcher = new RasConnectionWatcher();

                switch (connectionType)
                {
                    case (int)ConnectionType.PPTP:
                        // customMTU is static and is read later by setMTU, once the tunnel is up.
                        // The value 1396 means no override.
                        customMTU = mtu;
                        ConnectViaDotRas(connectionType, this.server.host_name);
                        break;
                    case (int)ConnectionType.L2TP:
                        customMTU = mtu;
                        ConnectViaDotRas(connectionType, this.server.host_name);
                        break;
                    case (int)ConnectionType.OPENVPN:
                        try
                        {
                            // ConnectToOVPN returns a Task that is not awaited, so this catch sees
                            // only exceptions thrown before its first await. Later failures are
                            // handled inside ConnectToOVPN and InitServer.
                            ConnectToOVPN(this.server.host_name, ovpnProtocol);
                        }
                        catch (Exception e)
                        {
                            WriteMessage(e.Message);
                        }
                        break;
                }
                return true;
            }
            else
            {
                if (connectionFailedEvent != null)
                {
                    connectionFailedEvent();
                }
                return false;
            }


        }
        /// <summary>
        /// The entry name is the host plus a protocol suffix. For example, host "a.b" with L2TP
        /// gives "a.b-L2TP". The entry is then created or reused, and dialed.
        /// </summary>
        private void ConnectViaDotRas(int connectionType, string serverAddress)
        {
            string entryName = "";
            switch (connectionType)
            {
                case (int)ConnectionType.L2TP:
                    entryName = serverAddress + "-L2TP";
                    break;
                case (int)ConnectionType.PPTP:
                    entryName = serverAddress + "-PPTP";
                    break;
            }
            currentEntry = AddToPhonebook(connectionType, serverAddress, entryName);
            ConnectToVPN(currentEntry);
        }
        /// <summary>
        /// Reuses an entry that has the same name. Otherwise it creates one on the first VPN device
        /// whose upper-cased name contains "L2TP" or "PPTP"; First throws if no such device exists.
        /// Both protocols require maximum encryption.
        /// </summary>
        private RasEntry AddToPhonebook(int connectionType, string serverAddress, string entryName)
        {
            RasEntry entry = null;

            if (!rasPhoneBook.Entries.Any(u => u.Name == entryName)) //new connection
            {
                switch (connectionType)
                {
                    case (int)ConnectionType.L2TP:
                        entry = RasEntry.CreateVpnEntry(entryName, serverAddress, RasVpnStrategy.L2tpOnly, RasDevice.GetDevices().First(u => ((u.DeviceType == RasDeviceType.Vpn) && (u.Name.ToUpper().Contains("L2TP")))));
                        entry.EncryptionType = RasEncryptionType.RequireMax;
                        entry.Options.UsePreSharedKey = true;
                        // The entry is added before UpdateCredentials because DotRas only stores
                        // credentials for an entry that belongs to a phonebook.
                        rasPhoneBook.Entries.Add(entry);
                        entry.UpdateCredentials(RasPreSharedKey.Client, "PRE_SHARED_KEY_PLACEHOLDER");
                        break;
                    case (int)ConnectionType.PPTP:
                        entry = RasEntry.CreateVpnEntry(entryName, serverAddress, RasVpnStrategy.PptpOnly, RasDevice.GetDevices().First(u => ((u.DeviceType == RasDeviceType.Vpn) && (u.Name.ToUpper().Contains("PPTP")))));
                        entry.EncryptionType = RasEncryptionType.RequireMax;
                        rasPhoneBook.Entries.Add(entry);
                        entry.UpdateCredentials(RasPreSharedKey.Client, "PRE_SHARED_KEY_PLACEHOLDER");

                        break;
                }
            }
            else
            {
                // Phonebook entry names are unique, so Single finds exactly the entry that the Any
                // check above found.
                entry = rasPhoneBook.Entries.Single(u => u.Name == entryName);

            }
            return entry;
        }
        /// <summary>
        /// Creates a fresh dialer for each dial and stores it in the static field. The 20000 ms
        /// timeout gives a 20-second limit. DialAsync returns a handle at once, and Begin binds the
        /// watcher to that handle, so Connected and Disconnected refer to this dial only.
        /// </summary>
        private void ConnectToVPN(RasEntry entry)
        {
            // _userInfo comes from the constructor; if it failed to load, this line throws.
            NetworkCredential creds = new NetworkCredential(_userInfo.vpn_username, _userInfo.vpn_password);
            rasDialer = new RasDialer();
            rasDialer.PhoneBookPath = rasPhoneBook.Path;
            rasDialer.StateChanged += rasDialer_StateChanged;
            rasDialer.DialCompleted += rasDialer_DialCompleted;
            rasDialer.EntryName = entry.Name;
            rasDialer.Credentials = creds;
            rasDialer.Timeout = 20000;

            rasHandle = rasDialer.DialAsync();

            Begin();
        }
        /// <summary>
        /// Only logs the dial's progress. The flags and callbacks change in the watcher handlers
        /// and in DialCompleted, not here.
        /// </summary>
        private void rasDialer_StateChanged(object sender, DotRas.StateChangedEventArgs e)
        {
            switch (e.State)
            {
                case RasConnectionState.OpenPort:
                    WriteMessage("The communication port is about to be opened.");
                    break;
                case RasConnectionState.PortOpened:
                    WriteMessage("The communication port has been opened successfully.");
                    break;
                case RasConnectionState.ConnectDevice:
                    WriteMessage(string.Format("'{0}' is trying to  connect.", this.currentEntry.Device.Name));
                    break;
                case RasConnectionState.DeviceConnected:
                    WriteMessage(string.Format("'{0}' has connected successfully.", this.currentEntry.Device.Name));
                    break;
                case RasConnectionState.AllDevicesConnected:
                    WriteMessage("All devices in the device chain have successfully connected. The physical link is established.");
                    break;
                case RasConnectionState.Authenticate:
                    WriteMessage("The authentication process is starting. Remote access does not allow the remote client to generate any traffic on the LAN until authentication has been successfully completed.");
                    break;
                case RasConnectionState.AuthNotify:
                    WriteMessage("An authentication event has occurred.");
                    break;
                case RasConnectionState.AuthRetry:
                    WriteMessage("The client has requested another validation attempt.");
                    break;
                case RasConnectionState.AuthCallback:
                    WriteMessage("The remote access server has requested a callback number.");
                    break;
                case RasConnectionState.AuthChangePassword:
                    WriteMessage("The client has requested to change the password on the account.");
                    break;
                case RasConnectionState.AuthProject:
                    WriteMessage("The projection phase is starting.");
                    break;
                case RasConnectionState.AuthLinkSpeed:
                    WriteMessage("The link-speed calculation phase is starting.");
                    break;
                case RasConnectionState.AuthAck:
                    WriteMessage("An authentication request is being acknowledged.");
                    break;
                case RasConnectionState.RetryAuthentication:
                    WriteMessage("Reauthentication (after callback) is starting.");
                    break;
                case RasConnectionState.Authenticated:
                    WriteMessage("The client has successfully completed authentication.");
                    break;
                case RasConnectionState.PrepareForCallback:
                    WriteMessage("The line is about to disconnect in preparation for callback.");
                    break;
                case RasConnectionState.WaitForModemReset:
                    WriteMessage("The client is delaying in order to give the modem time to reset itself in preparation for callback.");
                    break;
                case RasConnectionState.WaitForCallback:
                    WriteMessage("The client is waiting for an incoming call from the remote access server.");
                    break;
                case RasConnectionState.Projected:
                    // Finds the active connection by the current entry's name, the same key the
                    // rest of the RAS path uses.
                    RasConnection connection = RasConnection.GetActiveConnections().Where(c => c.EntryName == this.currentEntry.Name).FirstOrDefault();
                    connection.GetProjectionInfo(RasProjectionType.IP);
                    WriteMessage("Projection result information is available");
                    break;
                case RasConnectionState.Interactive:
                    WriteMessage("RASCS_PAUSED");
                    break;
                case RasConnectionState.PasswordExpired:
                    WriteMessage("Change password state.");
                    break;
                case RasConnectionState.ReAuthenticate:
                    break;
                case RasConnectionState.CallbackSetByCaller:
                    break;
            }
        }
        /// <summary>
        /// Handles only unsuccessful outcomes; success is left to watcher_Connected. Cancelled and
        /// Error wait 2 seconds and then fire the failure callback, while TimedOut only clears the
        /// flags and logs. Error also detaches the watcher's connect and disconnect handlers, so
        /// later watcher events do not fire callbacks for this failed dial.
        /// </summary>
        private async void rasDialer_DialCompleted(object sender, DotRas.DialCompletedEventArgs e)
        {
            if (e.Cancelled)
            {
                IsConnectedStatus = false;
                IsConnectingStatus = false;
                await Task.Delay(2000);
                connectionFailedEvent?.Invoke();
                WriteMessage("Cancelled!");
            }

            if (e.TimedOut)
            {
                IsConnectedStatus = false;
                IsConnectingStatus = false;
                WriteMessage("TimedOut");
            }
            if (e.Error != null)
            {
                watcher.Connected -= watcher_Connected;
                watcher.Disconnected -= watcher_Disconnected;
                IsConnectingStatus = false;
                IsConnectedStatus = false;
                await Task.Delay(2000);
                connectionFailedEvent?.Invoke();
                WriteMessage(e.Error.Message);
            }

        }
        /// <summary>
        /// Handlers are attached and events enabled before Handle is set, so the watcher reports
        /// changes only for the connection just dialed. Each Connect makes a new watcher, so the
        /// handlers are not attached twice.
        /// </summary>
        private void Begin()
        {
            try
            {
                watcher.Connected += watcher_Connected;
                watcher.Disconnected += watcher_Disconnected;
                watcher.Error += watcher_Error;
                watcher.EnableRaisingEvents = true;
                watcher.Handle = rasHandle;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
            }

        }
        /// <summary>
        /// Treats a watcher failure as a disconnect. It clears the flags, waits 4 seconds, fires
        /// the disconnected callback, logs the exception and detaches the connect and disconnect
        /// handlers.
        /// </summary>
        private async void watcher_Error(object sender, System.IO.ErrorEventArgs e)
        {
            try
            {
                IsConnectedStatus = false;
                IsConnectingStatus = false;
                await Task.Delay(4000);
                if (disconnectedEvent != null)
                {
                    disconnectedEvent();
                }
                LogWriter.WriteErrorToLog(e.GetException());

                watcher.Connected -= watcher_Connected;
                watcher.Disconnected -= watcher_Disconnected;

            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
            }
        }
        /// <summary>
        /// Sets the flags first so that IsConnected is already true when the client reacts to the
        /// callback 1 second later. Callback errors, including an unsubscribed callback, are
        /// swallowed so that the MTU is still set.
        /// </summary>
        private async void watcher_Connected(object sender, RasConnectionEventArgs e)
        {
            try
            {
                IsConnectedStatus = true;
                IsConnectingStatus = false;
                await Task.Delay(1000);
                try
                {
                    connectedEvent();
                }
                catch
                {
                }
                try
                {
                    setMTU();
                }
                catch
                {
                    LogWriter.WriteToLog("MTU could not be set.");
                }
                 WriteMessage(e.Connection.EntryName + " connected via " + currentEntry.Device.Name);
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
            }
        }

        /// <summary>
        /// Static default that Connect overwrites for RAS dials. Leaving it at 1396 lets setMTU
        /// derive the value from the adapter.
        /// </summary>
        private static int customMTU = 1396;
        /// <summary>
        /// Picks the MTU: start at 1396; use the adapter's current MTU if it is lower; use 1362 if
        /// it could not be read (0); any custom value other than 1396 overrides all of these. For
        /// example, current 1400 gives 1396, current 1300 gives 1300, unreadable gives 1362, and
        /// custom 1280 gives 1280.
        /// </summary>
        private void setMTU()
        {
            int currentMTU = 0;
            try
            {
                currentMTU = getCurrentMTU();
                if (currentMTU > 0)
                    LogWriter.WriteToLog("Current MTU: " + currentMTU);
            }
            catch
            {

            }
            int mtu = 1396;
            if (currentMTU != 0 && currentMTU < 1396)
            {
                mtu = currentMTU;
            }
            if (currentMTU == 0)
            {
                mtu = 1362;
            }
            if (customMTU != 1396)
            {
                mtu = customMTU;
            }
            // netsh runs in a hidden window and is disposed without waiting for it to exit, so the
            // log line below records the requested value rather than a confirmed result.
            // store=persistent keeps the setting across restarts.
            System.Diagnostics.Process p = new System.Diagnostics.Process();
            System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();
            info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
            info.FileName = "netsh";
            // The RAS entry name is used as the interface name, and quotes are stripped from it so
            // it cannot end the quoted argument early.
            info.Arguments = "interface ipv4 set subinterface \"" + currentEntry.Name.Replace("\"", "") + "\" mtu=" + mtu + " store=persistent";
            p.StartInfo = info;
            p.Start();
            p.Dispose();

            LogWriter.WriteToLog("MTU set to: " + mtu);
        }
        /// <summary>
        /// Returns the IPv4 MTU of the first adapter whose name contains the entry name, skipping
        /// adapters without IPv4. It returns 0 when no adapter matches or anything throws, which
        /// setMTU treats as unknown.
        /// </summary>
        private int getCurrentMTU()
        {

            try
            {
                NetworkInterface[] AdaptersAvailable = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces();

                foreach (NetworkInterface Adapter in AdaptersAvailable)
                {

                    if (Adapter.Name.Contains(currentEntry.Name))
                    {
                        if (!(Adapter.Supports(NetworkInterfaceComponent.IPv4)))
                        {

                            continue;
                        }
                        // Writes the adapter description and an underline of the same length to
                        // the console.
                        Console.WriteLine(Adapter.Description);
                        Console.WriteLine(string.Empty.PadLeft(Adapter.Description.Length, '='));
                        IPInterfaceProperties properties = Adapter.GetIPProperties();
                        IPv4InterfaceProperties p = properties.GetIPv4Properties();

                        return p.Mtu;

                    }
                }

                return 0;
            }
            catch
            {
                return 0;
            }

        }
        /// <summary>
        /// Clears the flags, waits 2 seconds, fires the disconnected callback and logs the event.
        /// Detaching the handlers afterwards stops this watcher from sending further events for a
        /// session that is already over.
        /// </summary>
        private async void watcher_Disconnected(object sender, RasConnectionEventArgs e)
        {
            try
            {
                IsConnectedStatus = false;
                IsConnectingStatus = false;
                await Task.Delay(2000);
                try
                {
                    if (disconnectedEvent != null)
                    {
                        disconnectedEvent();
                    }
                }
                catch
                {

                }
                WriteMessage(e.Connection.EntryName + " disconnected.");

                watcher.Connected -= watcher_Connected;
                watcher.Disconnected -= watcher_Disconnected;
            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
            }
        }
        private void WriteMessage(string message)
        {
            LogWriter.WriteToLog(message);
            
        }

        /// <summary>
        /// Instance entry point for the shared static teardown, which is also called from Connect
        /// before a new dial.
        /// </summary>
        public void Disconnect()
        {
            DisconnectAll();
    
        }
        /// <summary>
        /// Tears down both paths independently. A RAS connection is found by the static dialer's
        /// entry name, and any OpenVPN session by m_vpn. Each block has its own catch, so a failed
        /// hang-up does not skip the OpenVPN cleanup. IsConnectingStatus is not touched here; it is
        /// left to the event handlers.
        /// </summary>
        public static void DisconnectAll()
        {
            try
            {
                RasConnection connection = RasConnection.GetActiveConnections().FirstOrDefault(c => rasDialer != null && c.EntryName == rasDialer.EntryName);
                if (connection != null)
                {
                    try
                    {
                        // Any pending asynchronous dial is cancelled before hanging up the live
                        // connection. The dialer is then disposed.
                        rasDialer.DialAsyncCancel();
                        connection.HangUp();
                        rasDialer.Dispose();
                        // Active connections are queried again after the hang-up. Only when none
                        // with that name remain is the flag cleared and the phonebook cleaned.
                        if (RasConnection.GetActiveConnections().Count(c => c.EntryName == connection.EntryName) == 0)
                        {
                            IsConnectedStatus = false;
                            LogWriter.WriteToLog("Disconnected");
                            CleanPhbk();
                        }
                    }
                    catch (Exception ex) { LogWriter.WriteErrorToLog(ex); }
                }
                if (m_vpn != null)
                {
                    try
                    {
                        m_vpn.Disconnect();
                        m_vpn = null;
                        // Deleting the whole OVPNConfig folder removes the config, ca.crt,
                        // password.pwd and vpn.log written for this session.
                        Directory.Delete(Path.Combine(Path.GetDirectoryName(openvpnpath), "OVPNConfig"), true);
                        return;

                    }
                    catch (Exception ex) { LogWriter.WriteErrorToLog(ex); }
                }

            }
            catch (Exception ex) { LogWriter.WriteErrorToLog(ex); }
        }


        /// <summary>
        /// Writes the certificate, password file and config through InitServer, then creates the
        /// user-space connection with the executable, config and log paths and a log callback. The
        /// state handler is attached before Connect so no transition is missed.
        /// </summary>
        private async Task ConnectToOVPN(string serverAddress, OVPNConnectionProtocol ovpnProtocol)
        {
            try
            {
                await InitServer(serverAddress, ovpnProtocol);
                if (!IsConnectingStatus) return; // InitServer failed and has reported it
                string logPath = Path.Combine(Path.GetDirectoryName(openvpnpath), "OVPNConfig", "vpn.log");
                m_vpn = new UserSpaceConnection(openvpnpath, cfgPath, logPath, addLog, 1, false);
                // Add a handler to handle all state changed notifications
                m_vpn.State.StateChanged += State_StateChanged;

                // Connect to the VPN
                m_vpn.Connect();
            }
            catch (Exception ex)
            {
                IsConnectingStatus = false;
                connectionFailedEvent?.Invoke();
                LogWriter.WriteErrorToLog(ex);
            }
        }
        /// <summary>
        /// Order matters: the certificate and password file are written first, then the config,
        /// which is fetched with the user's token for the server's short name and protocol. Any
        /// failure clears IsConnectingStatus and fires the failure callback, which ConnectToOVPN
        /// checks before starting OpenVPN.
        /// </summary>
        private async Task InitServer(string serverAddress, OVPNConnectionProtocol ovpnProtocol)
        {
            try
            {
                await InitOVPNCertificate();
                InitUserPass();
                APIComunicator OVPNConfigAPI = new APIComunicator(APIComunicator.OVPNConfig);
                OVPNConfigAPI.Token = UserInformation.GetCurrentUserInfo().token;
                string ovpnContent = await OVPNConfigAPI.GetOVPNConfig(server.short_name, ovpnProtocol);
                // A null config is only logged here; the Replace below then throws, and the catch
                // reports the failure.
                if (ovpnContent == null)
                {
                    LogWriter.WriteToLog("OVPN Config could not be retrieved. Check Internet Connection and contact Support if the problem persists");
                }
                // The placeholders become the bare file names that InitUserPass and
                // InitOVPNCertificate write into the same OVPNConfig folder.
                ovpnContent = ovpnContent.Replace("%PASSWORD_FILE%", "password.pwd");
                ovpnContent = ovpnContent.Replace("%CA_PATH%", "ca.crt");

                cfgPath = Path.Combine(Path.GetDirectoryName(openvpnpath), "OVPNConfig", "config.ovpn");
                if (!Directory.Exists(Path.GetDirectoryName(cfgPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(cfgPath));
                }

                using (var outputFile = new StreamWriter(cfgPath))
                {
                    outputFile.WriteLine(ovpnContent);
                }
            }
            catch (Exception ex)
            {
                IsConnectingStatus = false;
                connectionFailedEvent?.Invoke();
                LogWriter.WriteErrorToLog(ex);
            }
        }
        /// <summary>
        /// Errors here are only logged and do not stop InitServer. Null content is logged and still
        /// written, and WriteLine of a null string writes only a line break.
        /// </summary>
        private async Task InitOVPNCertificate()
        {
            try
            {

                APIComunicator CaCertAPI = new APIComunicator(APIComunicator.CACert);
                CaCertAPI.Token = UserInformation.GetCurrentUserInfo().token;
                string certContent = await CaCertAPI.GetOVPNCert();

                if (certContent == null)
                    LogWriter.WriteToLog("Certificate could not be retrieved. Check Internet Connection and contact Support if the problem persists");
                certPath = Path.Combine(Path.GetDirectoryName(openvpnpath), "OVPNConfig", "ca.crt");
                if (!Directory.Exists(Path.GetDirectoryName(certPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(certPath));
                }
                using (var outputFile = new StreamWriter(certPath))
                {
                    outputFile.WriteLine(certContent);
                }
            }
            catch (Exception ex) { LogWriter.WriteErrorToLog(ex); }
        }
        /// <summary>
        /// Writes the username and the password on separate lines, the two-line file that OpenVPN's
        /// auth-user-pass option reads. An existing file is overwritten. Errors are only logged.
        /// </summary>
        private void InitUserPass()
        {
            try
            {
                // write password.pwd
                string passPath = Path.Combine(Path.GetDirectoryName(openvpnpath), "OVPNConfig", "password.pwd");
                if (!Directory.Exists(Path.GetDirectoryName(passPath)))
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(passPath));
                }
                using (var outputFile = new StreamWriter(passPath))
                {
                    outputFile.WriteLine(_userInfo.vpn_username);
                    outputFile.WriteLine(_userInfo.vpn_password);
                }
            }
            catch (Exception ex)
            {
                WriteMessage(ex.Message);
            }
        }
        /// <summary>
        /// Maps OpenVPN states to the flags and callbacks. Running and Stopped wait 2 seconds and
        /// then fire the connected or disconnected callback. Stopping only clears the flags. Error
        /// detaches this handler so later transitions do not also fire a disconnect, then fires the
        /// failure callback. A missing callback throws inside the inner try, where it is ignored.
        /// </summary>
        private async void State_StateChanged(object sender, OpenVPN.States.StateChangedEventArgs e)
        {
            try
            {
                switch (e.NewState.ConnectionState)
                {
                    case VPNConnectionState.Initializing:
                        WriteMessage("Initializing");
                        break;
                    case VPNConnectionState.Running:
                        WriteMessage("Running");
                        WriteMessage(server.host_name + " connected via OpenVPN");
                        IsConnectedStatus = true;
                        IsConnectingStatus = false;
                        try
                        { 
                            await Task.Delay(2000);
                            connectedEvent();
                        }
                        catch
                        {
                        }
                        break;
                    case VPNConnectionState.Stopped:
                        WriteMessage("Stopped");
                        IsConnectedStatus = false;
                        IsConnectingStatus = false;
                        try
                        {
                            await Task.Delay(2000);
                            disconnectedEvent();
                        }
                        catch
                        {
                        }
                        break;
                    case VPNConnectionState.Stopping:
                        IsConnectedStatus = false;
                        IsConnectingStatus = false;
                        WriteMessage("Stopping");
                        break;
                    case VPNConnectionState.Error:
                        IsConnectedStatus = false;
                        IsConnectingStatus = false;
                        try
                        {
                            m_vpn.State.StateChanged -= this.State_StateChanged;
                            await Task.Delay(2000);
                            connectionFailedEvent();
                        }
                        catch { }

                        WriteMessage("Error");
                        break;
                }


            }
            catch (Exception ex)
            {
                LogWriter.WriteErrorToLog(ex);
            }

        }
        /// <summary>
        /// Adapts OpenVPN's log event to the service log. AddLog drops the message type and keeps
        /// only the text.
        /// </summary>
        private void addLog(object sender, LogEventArgs e)
        {
            AddLog(e.MessageType, e.Message);
        }
        private void AddLog(LogType prefix, string text)
        {
            WriteMessage( text);
        }

        /// <summary>
        /// Must be called inside a WCF operation from a duplex client, since it reads
        /// OperationContext.Current. It stores the client's callback in a static field, so the
        /// latest subscriber replaces an earlier one for every instance.
        /// </summary>
        public void SubscribeConnectEvent()
        {
            IConnectionEvents connectEvents = OperationContext.Current.GetCallbackChannel<IConnectionEvents>();
            connectedEvent = connectEvents.ConnectedEvent;

        }
        /// <summary>
        /// Same pattern for the disconnect callback, which the watcher, watcher-error and OpenVPN
        /// Stopped handlers invoke.
        /// </summary>
        public void SubscribeDisconnectEvent()
        {
            IConnectionEvents connectEvents = OperationContext.Current.GetCallbackChannel<IConnectionEvents>();
            disconnectedEvent = connectEvents.DisconnectedEvent;

        }
        /// <summary>
        /// Same pattern for the failure callback, fired by Connect, DialCompleted, InitServer,
        /// ConnectToOVPN and the OpenVPN Error state.
        /// </summary>
        public void SubscribeConnectionFailedEvent()
        {
            IConnectionEvents connectEvents = OperationContext.Current.GetCallbackChannel<IConnectionEvents>();
            connectionFailedEvent = connectEvents.ConnectionFailed;

        }

    }
}
