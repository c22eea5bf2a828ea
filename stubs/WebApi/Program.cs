// Stand-in for the provider's web API: serves on HttpListener the paths that APIComunicator calls.
// Usage: WebApi.exe PREFIX EMAIL:PASSWORD:VPNUSER:VPNPASSWORD [...]
// Tokens live in memory, so a token from before a restart, or a made-up one, is Unauthorized (401).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Diagnostics;
using System.Text;
using System.Web;
using Newtonsoft.Json;

namespace WebApi
{
    class Account
    {
        public string email, password, vpn_username, vpn_password;
    }

    static class Program
    {
        private static readonly Dictionary<string, Account> tokens = new Dictionary<string, Account>();
        private static List<Account> accounts;
        private static string caCertificate;

        static void Main(string[] args)
        {
            accounts = args.Skip(1).Select(a => a.Split(':'))
                .Select(p => new Account { email = p[0], password = p[1], vpn_username = p[2], vpn_password = p[3] }).ToList();
            caCertificate = CreateCaCertificate();
            var listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Listening on " + args[0]);
            while (true)
            {
                HttpListenerContext context = listener.GetContext();
                try { Answer(context); }
                catch (Exception e) { Console.WriteLine(e); context.Response.Abort(); }
            }
        }

        private static void Answer(HttpListenerContext context)
        {
            HttpListenerRequest request = context.Request;
            string path = request.Url.AbsolutePath;
            Console.WriteLine(request.HttpMethod + " " + path);
            int code = 200;
            object body;
            if (path.EndsWith("/api/v1/auth/login.json") && request.HttpMethod == "POST")
            {
                var form = HttpUtility.ParseQueryString(new StreamReader(request.InputStream).ReadToEnd());
                Account account = accounts.FirstOrDefault(a => a.email == form["email"] && a.password == form["password"]);
                if (account == null)
                {
                    code = 401;
                    body = new { status = "error", message = "Wrong email or password." };
                }
                else
                {
                    string token = Guid.NewGuid().ToString("N");
                    lock (tokens) tokens[token] = account;
                    body = new { status = "success", data = new { token, account.vpn_username, account.vpn_password, vpn_max_connections = 1, vpn_enabled = true } };
                }
            }
            else if (!TryAccount(request.QueryString["api_key"], out Account account))
            {
                code = 401;
                body = new { status = "error", message = "Unauthorized" };
            }
            else if (path.EndsWith("/api/v1/auth/account_info.json"))
                body = new { status = "success", data = new { account.email, account.vpn_username, account.vpn_password, vpn_max_connections = 1, vpn_enabled = true } };
            else if (path.EndsWith("/api/v1/app/config/openvpn/ca.crt.json"))
                body = new { status = "success", data = caCertificate };
            else if (path.Contains("/api/v1/app/config/openvpn.json/") && (request.QueryString["protocol"] == "UDP" || request.QueryString["protocol"] == "TCP"))
                body = new { status = "success", data = OpenVpnConfig(path.Substring(path.LastIndexOf('/') + 1), request.QueryString["protocol"]) };
            else
            {
                code = 404;
                body = new { status = "error", message = "Not found." };
            }
            byte[] bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
            context.Response.StatusCode = code;
            context.Response.ContentType = "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static bool TryAccount(string token, out Account account)
        {
            lock (tokens) return tokens.TryGetValue(token ?? "", out account);
        }

        private static string OpenVpnConfig(string shortName, string protocol)
        {
            bool udp = protocol == "UDP";
            return string.Join("\n", "client", "dev tun", "proto " + (udp ? "udp" : "tcp-client"),
                "remote " + shortName + " " + (udp ? 1194 : 443), "nobind", "persist-key", "persist-tun",
                "ca %CA_PATH%", "auth-user-pass %PASSWORD_FILE%", "verb 3");
        }

        /// <summary>A self-signed CA certificate that openssl makes at start, in PEM (Mono has no CertificateRequest).</summary>
        private static string CreateCaCertificate()
        {
            var info = new ProcessStartInfo("openssl", "req -x509 -newkey rsa:2048 -nodes -keyout /dev/null -subj \"/CN=VPN stand-in CA\" -days 365")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process openssl = Process.Start(info))
            {
                openssl.ErrorDataReceived += (s, e) => { };
                openssl.BeginErrorReadLine();
                string certificate = openssl.StandardOutput.ReadToEnd().Trim();
                openssl.WaitForExit();
                return certificate;
            }
        }
    }
}
