/*
 * Tests the restart tool against the service run as its own process by mono-service. StartService
 * clears the lock file, launches the service and polls until the lock file names a new pid and the
 * settings, credentials and connection endpoints all answer. Restart runs garriRixRestart.exe with
 * a temporary log folder and joins the .ldat files it finds directly in that folder. Each test
 * that starts the service stops every pid it still finds alive in finally, so the shared ports are
 * free for the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CallaTro.Helpers;
using CallaTro.Models;
using garriRix;
using Xunit;

namespace Tests
{
    /// <summary>garriRixRestart against the service run by mono-service, as the README starts it.</summary>
    public class RestartTests
    {
        private const string LockFile = "/tmp/tiger_service.lock";
        private readonly string logs = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        private static void Run(string program, string arguments)
        {
            using (Process process = Process.Start(new ProcessStartInfo(program, arguments) { UseShellExecute = false }))
                process.WaitForExit();
        }

        private static bool Alive(int pid)
        {
            try { return File.ReadAllText("/proc/" + pid + "/cmdline").Length > 0; } // a zombie's is empty
            catch (IOException) { return false; }
        }

        /// <summary>The pid in the lock file, once it is not the one given and all three endpoints answer.</summary>
        private int WaitForService(int previous)
        {
            // Up to 300 tries with a 100 ms sleep in the increment, about 30 seconds in all; the
            // sleep also runs after a continue or a swallowed exception.
            for (int i = 0; i < 300; i++, Thread.Sleep(100))
            {
                try
                {
                    int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                    // On the first start previous is 0, so any pid counts; after a restart it is
                    // the old pid, which must not be taken for the new service.
                    if (pid == previous) continue;
                    // The service logs into logs/service, which Restart does not read, because
                    // Directory.GetFiles searches only the top folder.
                    ServiceTestBase.Client<ISettings>("SettingsService", new Events()).InitPaths(Path.Combine(logs, "service"), Path.Combine(logs, "user.info"));
                    ServiceTestBase.Client<ICredentials>("CredentialsService", new Events()).GetCredentials();
                    ServiceTestBase.Client<IConnection>("ConnectionService", new Events()).IsConnected();
                    return pid;
                }
                catch (Exception) { }
            }
            throw new TimeoutException("The service did not answer.");
        }

        /// <summary>Starts the service with mono-service, as the README does, and gives its pid.</summary>
        private int StartService()
        {
            // A lock file left from an earlier run would otherwise be read as the new pid.
            File.Delete(LockFile);
            Run("mono-service", "-l:" + LockFile + " garriRix.exe");
            return WaitForService(0);
        }

        private static void Stop(int pid)
        {
            Run("kill", pid.ToString());
            // Waits up to about 10 seconds for the process to exit.
            for (int i = 0; i < 100 && Alive(pid); i++) Thread.Sleep(100);
        }

        private string Restart()
        {
            Run("mono", "garriRixRestart.exe " + logs);
            return string.Concat(Directory.GetFiles(logs, "*.ldat").Select(File.ReadAllText));
        }

        [Fact]
        public void RestartStopsAndStartsTheRunningService()
        {
            // second stays 0 if the restart fails; /proc/0 does not exist, so Alive(0) is false
            // and the finally skips it.
            int first = StartService(), second = 0;
            try
            {
                string log = Restart();
                second = WaitForService(first);
                Assert.Contains("Service Stopping", log);
                Assert.Contains("Service Starting", log);
                Assert.DoesNotContain("failed", log);
                // The old pid must be gone, not only a new one up.
                Assert.False(Alive(first));
            }
            finally
            {
                foreach (int pid in new[] { first, second }.Where(Alive))
                    Stop(pid);
            }
        }

        [Fact]
        public void DialThatFailsBeforeAnyClientSubscribedLeavesTheServiceRunning()
        {
            int pid = StartService();
            try
            {
                // Gives this test process the same paths the service was given, so SaveUser writes
                // the user.info that the service reads.
                new SettingsService().InitPaths(Path.Combine(logs, "service"), Path.Combine(logs, "user.info"));
                ServiceTestBase.SaveUser(vpnPassword: "");
                // No event is subscribed, and type 0 is PPTP, dialed with an empty VPN password.
                ServiceTestBase.Client<IConnection>("ConnectionService", new Events()).Connect(new TigerServer { host_name = "se1.vpnservice.example" }, 0, OVPNConnectionProtocol.UDP, "", 1396);
                Thread.Sleep(4000); // the failure is reported two seconds after the dial
                Assert.True(Alive(pid));
            }
            finally
            {
                Stop(pid);
            }
        }

        [Fact]
        public void RestartWithNothingRunningLogsBothFailures()
        {
            // No service is running, so both the stop step and the start step fail.
            string log = Restart();
            Assert.Contains("Service failed to stop!", log);
            Assert.Contains("Service failed to start!", log);
        }
    }
}
