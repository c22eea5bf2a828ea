using System;
using System.Configuration;
using System.IO;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Configuration;
using System.ServiceProcess;
using System.Threading;
using CallaTro.Helpers;
using CallaTro.Models;
using garriRix;
using Xunit;

// The in-process hosts and the mono-service runs share the config's ports.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    public class TestService : GarriRix
    {
        public void CallOnStop() => OnStop();
        public bool CallOnPowerEvent(PowerBroadcastStatus status) => OnPowerEvent(status);
    }

    /// <summary>The desktop client's side of the callback contracts.</summary>
    [CallbackBehavior(UseSynchronizationContext = false, ConcurrencyMode = ConcurrencyMode.Multiple)]
    public class Events : IConnectionEvents, ISettingsEvents, ICredentialsEvents
    {
        public readonly ManualResetEventSlim Connected = new ManualResetEventSlim();
        public readonly ManualResetEventSlim Failed = new ManualResetEventSlim();
        public void ConnectedEvent() => Connected.Set();
        public void DisconnectedEvent() { }
        public void ConnectionFailed() => Failed.Set();
    }

    /// <summary>
    /// Opens the service's hosts through StartService for each test, and points its log and
    /// user-info file at a fresh folder through InitPaths, as the client does.
    /// </summary>
    public abstract class ServiceTestBase : IDisposable
    {
        protected const int PPTP = 0, OPENVPN = 2; // CallaTro.Helpers.ConnectionType
        protected readonly TestService Service = new TestService();
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        protected readonly Events Events = new Events();

        protected ServiceTestBase()
        {
            Service.StartService();
            Client<ISettings>("SettingsService").InitPaths(Folder, Path.Combine(Folder, "user.info"));
        }

        /// <summary>A WCF client of one of the config's services.</summary>
        public static T Client<T>(string service, Events callback)
        {
            var services = (ServicesSection)ConfigurationManager.GetSection("system.serviceModel/services");
            var address = new EndpointAddress(services.Services["garriRix." + service].Endpoints[0].Address);
            return DuplexChannelFactory<T>.CreateChannel(new InstanceContext(callback), new NetTcpBinding(SecurityMode.None), address);
        }

        protected T Client<T>(string service) => Client<T>(service, Events);

        /// <summary>Stores the credentials and then the user info with them, as the client does before Connect.</summary>
        public static void SaveUser(string vpnPassword, string token = "", string password = ApiStandIn.Password)
        {
            Client<ICredentials>("CredentialsService", new Events()).SaveCredentials(new Credentials { salt = "salt of the tests", key = "key of the tests" });
            var info = new UserInformation { username = ApiStandIn.Email, password = password, token = token, vpn_username = "vpnuser", vpn_password = vpnPassword };
            Assert.True(info.SaveUserInfo().Result);
        }

        protected string Log() => string.Concat(Directory.GetFiles(Folder, "*.ldat").Select(File.ReadAllText));

        public void Dispose() => Service.CallOnStop();
    }
}
