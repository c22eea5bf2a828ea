using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CallaTro.Helpers;
using CallaTro.Models;
using garriRix;
using Xunit;

namespace Tests
{
    /// <summary>Runs the web API stand-in at the address that api.config gives, with one account.</summary>
    public class ApiStandIn : System.IDisposable
    {
        public const string Email = "user@example.com", Password = "account password";
        private readonly Process process;

        public ApiStandIn()
        {
            string arguments = "WebApi.exe " + ConfigurationManager.AppSettings["APIBaseAddress"] + " \"" + Email + ":" + Password + ":vpnuser:vpn secret\"";
            process = Process.Start(new ProcessStartInfo("mono", arguments) { UseShellExecute = false, RedirectStandardOutput = true });
            var listening = new System.Threading.ManualResetEventSlim();
            process.OutputDataReceived += (sender, e) => listening.Set(); // "Listening on ..." comes first
            process.BeginOutputReadLine();
            listening.Wait(10000);
        }

        public void Dispose()
        {
            // WaitForExit after Kill ensures the process has ended, and so no longer holds the
            // listening prefix, before Dispose returns.
            process.Kill();
            process.WaitForExit();
        }
    }

    public class ApiTests : ServiceTestBase, IClassFixture<ApiStandIn>
    {
        [Fact]
        public void OpenVpnConnectWithAStaleTokenLogsInAgainAndRunsTheProgram()
        {
            SaveUser("vpn secret", token: "stale");
            string program = Path.Combine(Folder, "openvpn", "openvpn");
            Directory.CreateDirectory(Path.GetDirectoryName(program));
            File.Copy("openvpn", program);
            IConnection connection = Client<IConnection>("ConnectionService");
            connection.SubscribeConnectEvent();

            connection.Connect(new TigerServer { host_name = "se1.vpnservice.example", short_name = "se1" }, OPENVPN, OVPNConnectionProtocol.UDP, program, 1396);
            Assert.True(Events.Connected.Wait(20000), Log());
            Assert.True(connection.IsConnected());
            string token = UserInformation.GetCurrentUserInfo().token;
            Assert.NotEqual("stale", token); // the config came with the token from the file, so it is valid
            string config = Path.Combine(Folder, "openvpn", "OVPNConfig");
            // The served config holds "ca %CA_PATH%" and "auth-user-pass %PASSWORD_FILE%" on
            // adjacent lines. This assertion checks that both placeholders were replaced with the
            // file names written beside config.ovpn.
            Assert.Contains("ca ca.crt\nauth-user-pass password.pwd", File.ReadAllText(Path.Combine(config, "config.ovpn")));
            Assert.Equal(new[] { "vpnuser", "vpn secret" }, File.ReadAllLines(Path.Combine(config, "password.pwd")));
            Assert.StartsWith("-----BEGIN CERTIFICATE-----", File.ReadAllText(Path.Combine(config, "ca.crt")));

            connection.Disconnect();
            Assert.False(connection.IsConnected());
            // Disconnect must also delete the OVPNConfig folder, since it holds the VPN password
            // in plain text.
            Assert.False(Directory.Exists(config));
        }

        [Fact]
        public void OpenVpnProgramThatCannotStartRaisesConnectionFailed()
        {
            SaveUser("vpn secret");
            IConnection connection = Client<IConnection>("ConnectionService");
            connection.SubscribeConnectionFailedEvent();
            // No file exists at this path, so starting the program fails, and the test expects the
            // failure event rather than a hang.
            connection.Connect(new TigerServer { host_name = "se1.vpnservice.example", short_name = "se1" }, OPENVPN, OVPNConnectionProtocol.TCP, Path.Combine(Folder, "missing", "openvpn"), 1396);
            Assert.True(Events.Failed.Wait(20000), Log());
            Assert.False(connection.IsConnected());
        }

        [Fact]
        public async Task GetNewTokenWithAWrongPasswordReturnsEmptyAndLeavesTheFile()
        {
            // With the password "wrong", login.json answers 401. GetNewToken must then give "" and
            // write nothing to user.info, which the byte-for-byte comparison checks.
            SaveUser("vpn secret", token: "stale", password: "wrong");
            string before = File.ReadAllText(Path.Combine(Folder, "user.info"));
            Assert.Equal("", await new APIComunicator(APIComunicator.LoginUrl).GetNewToken());
            Assert.Equal(before, File.ReadAllText(Path.Combine(Folder, "user.info")));
        }

        [Fact]
        public async Task GetAccountInfoWithAValidTokenReturnsThatAccount()
        {
            SaveUser("vpn secret");
            string token = await new APIComunicator(APIComunicator.LoginUrl).GetNewToken();
            string info = await new APIComunicator(APIComunicator.AccountInfo).GetAccountInfo(token);
            Assert.Contains("\"email\":\"" + ApiStandIn.Email + "\"", info);
        }
    }

    /// <summary>A web API that logs in but answers Unauthorized to every other call.</summary>
    public class RefusingApiTests : ServiceTestBase
    {
        [Fact]
        public void OpenVpnConnectWhenTheApiKeepsRefusingFailsWithoutStartingTheProgram()
        {
            var api = new HttpListener();
            api.Prefixes.Add(ConfigurationManager.AppSettings["APIBaseAddress"]);
            api.Start();
            Task.Run(() =>
            {
                while (api.IsListening)
                {
                    HttpListenerContext context;
                    try { context = api.GetContext(); }
                    catch (HttpListenerException) { return; }
                    bool login = context.Request.Url.AbsolutePath.EndsWith("login.json");
                    // The login answer carries only the token "new", and every other path gets 401
                    // with no status field. The service therefore never gets a config it can use.
                    byte[] body = Encoding.UTF8.GetBytes(login ? "{\"status\":\"success\",\"data\":{\"token\":\"new\"}}" : "{\"message\":\"Unauthorized\"}");
                    context.Response.StatusCode = login ? 200 : 401;
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });
            try
            {
                SaveUser("vpn secret", token: "stale");
                File.Copy("openvpn", Path.Combine(Folder, "openvpn"));
                IConnection connection = Client<IConnection>("ConnectionService");
                connection.SubscribeConnectionFailedEvent();
                connection.Connect(new TigerServer { host_name = "se1.vpnservice.example", short_name = "se1" }, OPENVPN, OVPNConnectionProtocol.UDP, Path.Combine(Folder, "openvpn"), 1396);
                Assert.True(Events.Failed.Wait(20000), Log());
                // The extra second lets a program start that comes late still reach the log before
                // the check.
                Thread.Sleep(1000);
                Assert.DoesNotContain("Initializing", Log());
            }
            finally
            {
                // Closing in finally frees the shared address even when an assertion fails.
                api.Close();
            }
        }
    }
}
