// Stand-in for the Windows service control manager's ServiceController (Mono's throws
// NotImplementedException on Linux). It controls a service that mono-service runs, through the lock
// file /tmp/NAME.lock (blanks in the name become '_') that holds the service's pid.
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus { Stopped = 1, Running = 4 }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        private string[] commandLine;
        private string workingFolder;
        public string ServiceName { get; set; }

        private string LockFile => "/tmp/" + ServiceName.Replace(' ', '_') + ".lock";

        /// <summary>The pid in the lock file while that process lives (a zombie has ended), else 0.</summary>
        private int RunningPid()
        {
            try
            {
                int pid = int.Parse(File.ReadAllText(LockFile).Trim());
                string stat = File.ReadAllText("/proc/" + pid + "/stat");
                return stat.Substring(stat.LastIndexOf(')') + 2, 1) == "Z" ? 0 : pid;
            }
            catch (IOException) { return 0; }
            catch (FormatException) { return 0; }
        }

        public void Stop()
        {
            int pid = RunningPid();
            if (pid == 0)
                throw new InvalidOperationException("Cannot stop " + ServiceName + " service: it is not running.");
            commandLine = File.ReadAllText("/proc/" + pid + "/cmdline").TrimEnd('\0').Split('\0');
            workingFolder = Run("readlink", "/proc/" + pid + "/cwd");
            Run("kill", "-TERM " + pid);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.UtcNow + timeout;
            while ((RunningPid() == 0 ? ServiceControllerStatus.Stopped : ServiceControllerStatus.Running) != desiredStatus)
            {
                if (DateTime.UtcNow > until)
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                Thread.Sleep(100);
            }
        }

        /// <summary>Runs mono-service again with the arguments and working folder of the process that Stop ended.</summary>
        public void Start()
        {
            if (commandLine == null)
                throw new InvalidOperationException("Cannot start " + ServiceName + " service: this controller did not stop it, so its command line is unknown.");
            var arguments = commandLine.SkipWhile(a => !a.EndsWith("mono-service.exe")).Skip(1).Select(a => "\"" + a + "\"");
            Process.Start(new ProcessStartInfo("mono-service", string.Join(" ", arguments)) { WorkingDirectory = workingFolder, UseShellExecute = false });
        }

        private static string Run(string program, string arguments)
        {
            var info = new ProcessStartInfo(program, arguments) { UseShellExecute = false, RedirectStandardOutput = true };
            using (Process process = Process.Start(info))
            {
                string output = process.StandardOutput.ReadToEnd().Trim();
                process.WaitForExit();
                return output;
            }
        }
    }
}
