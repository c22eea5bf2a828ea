/*
 * Runs the service in-process through ServiceTestBase, with a fresh log and user-info folder for
 * each test. The tests cover credentials read back, the user-info file's contents, PPTP dials
 * through DotRas, and connections being dropped on stop, suspend or an unhandled exception.
 * Results that come through callbacks are waited for on the Events flags with timeouts, because
 * they arrive on other threads. Each test needs the subscribe calls before Connect, or no event
 * reaches Events.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.ServiceProcess;
using CallaTro.Helpers;
using CallaTro.Models;
using DotRas;
using garriRix;
using Xunit;

namespace Tests
{
    public class ServiceTests : ServiceTestBase
    {
        [Fact]
        public void InitPathsMakesTheServiceLogIntoTheFolder()
        {
            // The stop message can only be found in Folder if InitPaths moved the log there;
            // Dispose stops the service again afterward.
            Service.CallOnStop();
            Assert.Contains("Cleaning up connections on stop.", Log());
        }

        [Fact]
        public void SavedCredentialsComeBack()
        {
            var credentials = Client<ICredentials>("CredentialsService");
            // Folder is built into the values so they differ from any earlier test's.
            credentials.SaveCredentials(new Credentials { salt = "salt " + Folder, key = "key " + Folder });
            Credentials stored = credentials.GetCredentials();
            Assert.Equal(("salt " + Folder, "key " + Folder), (stored.salt, stored.key));
        }

        [Fact]
        public void UserInfoReadsBackAndItsFileHoldsNoPlainJson()
        {
            SaveUser("vpn secret", token: "token 1");
            UserInformation info = UserInformation.GetCurrentUserInfo();
            Assert.Equal((ApiStandIn.Email, "vpn secret", "token 1"), (info.username, info.vpn_password, info.token));
            string file = File.ReadAllText(Path.Combine(Folder, "user.info"));
            // A file with no brace is not plain JSON.
            Assert.DoesNotContain("{", file);
            Assert.DoesNotContain("vpn secret", file);
        }

        [Fact]
        public void UserInfoIsNotSavedWithoutCredentials()
        {
            // Without a stored salt and key, SaveUserInfo must refuse and write no file.
            new Credentials().RemoveCredentials();
            Assert.False(new UserInformation { username = ApiStandIn.Email }.SaveUserInfo().Result);
            Assert.False(File.Exists(Path.Combine(Folder, "user.info")));
            Assert.Contains("No salt and key are stored", Log());
        }

        private IConnection DialPptp(string vpnPassword)
        {
            SaveUser(vpnPassword);
            IConnection connection = Client<IConnection>("ConnectionService");
            connection.SubscribeConnectEvent();
            connection.SubscribeConnectionFailedEvent();
            // Connect returns true once the dial starts, even when it fails later, as the
            // empty-password test shows; the outcome comes only through the events.
            Assert.True(connection.Connect(new TigerServer { host_name = "se1.vpnservice.example" }, PPTP, OVPNConnectionProtocol.UDP, "", 1396));
            return connection;
        }

        private IConnection ConnectPptp()
        {
            IConnection connection = DialPptp("vpn secret");
            Assert.True(Events.Connected.Wait(10000));
            Assert.True(connection.IsConnected());
            return connection;
        }

        [Fact]
        public void PptpConnectRaisesConnectedAndDisconnectEndsIt()
        {
            var phoneBook = new RasPhoneBook(); // the user's own VPN, dialed before ours
            phoneBook.Open();
            phoneBook.Entries.Add(RasEntry.CreateVpnEntry("Office", "vpn.office.example", RasVpnStrategy.PptpOnly, RasDevice.GetDevices()[0]));
            new RasDialer { PhoneBookPath = phoneBook.Path, EntryName = "Office", Credentials = new System.Net.NetworkCredential("me", "pw") }.DialAsync();
            // The office connection must be active before ours, for up to 5 seconds.
            Assert.True(SpinWait.SpinUntil(() => RasConnection.GetActiveConnections().Any(), 5000));
            IConnection connection = ConnectPptp();
            connection.Disconnect();
            Assert.False(connection.IsConnected());
            // Disconnect ended only our connection, so the office entry is the one left.
            Assert.Equal("Office", RasConnection.GetActiveConnections().Single().EntryName);
            Assert.Contains("Disconnected", Log());
        }

        [Fact]
        public void ConnectWithNoServerReturnsFalseAndRaisesConnectionFailed()
        {
            IConnection connection = Client<IConnection>("ConnectionService");
            connection.SubscribeConnectionFailedEvent();
            // A null server fails at once and still raises ConnectionFailed.
            Assert.False(connection.Connect(null, PPTP, OVPNConnectionProtocol.UDP, "", 1396));
            Assert.True(Events.Failed.Wait(5000));
        }

        [Fact]
        public void DialWithAnEmptyVpnPasswordRaisesConnectionFailed()
        {
            IConnection connection = DialPptp("");
            Assert.True(Events.Failed.Wait(10000));
            Assert.False(connection.IsConnected());
        }

        [Theory]
        [InlineData("stop")]
        [InlineData("suspend")]
        [InlineData("fatal error")]
        public void ActiveConnectionsDropOn(string trigger)
        {
            ConnectPptp();
            if (trigger == "stop")
                Service.CallOnStop();
            else if (trigger == "suspend")
                Assert.True(Service.CallOnPowerEvent(PowerBroadcastStatus.Suspend));
            else
                Service.currentDomain_UnhandledException(this, new UnhandledExceptionEventArgs(new Exception("fatal"), true));
            // Every trigger must leave no active RAS connection behind.
            Assert.Empty(RasConnection.GetActiveConnections());
            // Reopens the hosts so the client call can reach the service and Dispose has a running
            // service to stop.
            Service.StartService();
            Assert.False(Client<IConnection>("ConnectionService").IsConnected());
        }
    }
}
