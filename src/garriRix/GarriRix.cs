/*
 * Runs as a Windows service that hosts three WCF services (settings, credentials and connections)
 * and tears down VPN and dial-up connections when the service stops, the machine suspends, or the
 * process is dying from an unhandled exception. OnStart calls StartService, which opens the hosts
 * in the order settings, credentials, connections. Before each new host is opened, StartService
 * closes any host still held in that field. OnStop, a Suspend power event and a terminating
 * unhandled exception all lead to KillConnections.
 */
using System;
using System.Diagnostics;
using System.ServiceModel;
using System.ServiceModel.Description;
using System.ServiceProcess;
using CallaTro.Helpers;
using DotRas;

namespace garriRix
{
    public partial class GarriRix : ServiceBase
    {
        /// <summary>
        /// Set in StartService and closed then nulled in OnStop; a non-null value at start is a
        /// leftover host that StartService closes before replacing it.
        /// </summary>
        public ServiceHost crdServiceHost = null;
        public ServiceHost connServiceHost = null;
        public ServiceHost settServiceHost = null;

        public GarriRix()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            StartService();
        }

        public async void StartService()
        {
            // One try covers all three hosts, so if an earlier one fails to open, the later hosts
            // are not started and the error is only logged.
            try
            {
                LogWriter.WriteToLog("Starting settings service.");
                if (settServiceHost != null)
                {
                    settServiceHost.Close();
                }

                settServiceHost = new ServiceHost(typeof(SettingsService));
                settServiceHost.Open();

                LogWriter.WriteToLog("Starting credentials service.");
                if (crdServiceHost != null)
                {
                    crdServiceHost.Close();
                }

                crdServiceHost = new ServiceHost(typeof(CredentialsService));
                crdServiceHost.Open();

                LogWriter.WriteToLog("Starting connections service.");
                if (connServiceHost != null)
                {
                    connServiceHost.Close();
                }

                connServiceHost = new ServiceHost(typeof(ConnectionService));
                connServiceHost.Open();

                // Subscribed only after all three hosts open, so a failure above leaves crashes
                // without this cleanup handler.
                AppDomain.CurrentDomain.UnhandledException += currentDomain_UnhandledException;
            }
            catch (Exception e)
            {
                LogWriter.WriteErrorToLog(e);
            }
        }

        public void currentDomain_UnhandledException(object o, UnhandledExceptionEventArgs e)
        {
            LogWriter.WriteErrorToLog((Exception)e.ExceptionObject);
            // Non-fatal reports are only logged; connections are torn down only when the runtime
            // is about to end the process.
            if (e.IsTerminating)
            {
                KillConnections();
            }
        }

        protected override void OnStop()
        {
            LogWriter.WriteToLog("Cleaning up connections on stop.");
            // Runs before the hosts close, and each host is then nulled so a later StartService
            // has nothing left to close.
            KillConnections();

            if (crdServiceHost != null)
            {
                crdServiceHost.Close();
                crdServiceHost = null;
            }

            if (connServiceHost != null)
            {
                connServiceHost.Close();
                connServiceHost = null;
            }

            if (settServiceHost != null)
            {
                settServiceHost.Close();
                settServiceHost = null;
            }
        }


        protected override bool OnPowerEvent(PowerBroadcastStatus powerStatus)
        {
            LogWriter.WriteToLog("Power event detected: " + powerStatus);

            if (powerStatus == PowerBroadcastStatus.Suspend)
            {
                LogWriter.WriteToLog("Cleaning up connections on suspend.");
                KillConnections();
            }

            // Returning true grants the request, so a suspend proceeds once cleanup has run.
            return true;
        }


        /// <summary>
        /// A failed Kill or HangUp is logged and the remaining steps go on.
        /// </summary>
        private void KillConnections()
        {
            try
            {
                LogWriter.WriteToLog("Cleaning up connections.");

                // If this throws, the outer catch also skips the flag reset, the process kills and
                // the hang-ups.
                ConnectionService.DisconnectAll();

                ConnectionService.IsConnectedStatus = false;
                ConnectionService.IsConnectingStatus = false;

                var openvpnprocesses = Process.GetProcessesByName("openvpn");
                foreach (var openvpn in openvpnprocesses)
                {
                    // The Process handle is disposed whether or not Kill succeeds.
                    using (openvpn)
                        try { openvpn.Kill(); } catch (Exception e) { LogWriter.WriteErrorToLog(e); }
                }

                var connections = RasConnection.GetActiveConnections();
                foreach (var activeConnection in connections)
                {
                    try { activeConnection.HangUp(); } catch (Exception e) { LogWriter.WriteErrorToLog(e); }
                }

                LogWriter.WriteToLog("Finished cleaning up connections.");
            }
            catch (Exception e) { LogWriter.WriteErrorToLog(e); }
        }

        protected override void Dispose(bool disposing)
        {
            // The designer container is disposed only on explicit disposal; ServiceBase then
            // releases its own resources.
            if (disposing && (components != null))
            {
                components.Dispose();
            }

            base.Dispose(disposing);
        }
    }
}
