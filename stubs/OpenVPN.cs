// Stand-in for the OpenVPN manager library: UserSpaceConnection runs the openvpn program with the
// config as a child process, copies its output to the log file and handler, and reports its state.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using OpenVPN.States;

namespace OpenVPN
{
    public enum LogType { Log }

    public class LogEventArgs : EventArgs
    {
        public LogType MessageType { get; internal set; }
        public string Message { get; internal set; }
    }

    public class VPNConnection { }

    public abstract class Connection
    {
        public State State { get; } = new State();
        public abstract void Connect();
        public abstract void Disconnect();
    }

    public class UserSpaceConnection : Connection
    {
        private readonly string program, config, logFile;
        private readonly EventHandler<LogEventArgs> logHandler;
        private Process process;
        private bool running;
        private int ended;

        /// <summary>The last two arguments are taken and not used.</summary>
        public UserSpaceConnection(string program, string config, string logFile, EventHandler<LogEventArgs> logHandler, int verbosity, bool unused)
        {
            this.program = program;
            this.config = config;
            this.logFile = logFile;
            this.logHandler = logHandler;
        }

        public override void Connect()
        {
            var info = new ProcessStartInfo(program, "--config \"" + config + "\"")
            {
                WorkingDirectory = Path.GetDirectoryName(config),
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            try
            {
                process = Process.Start(info);
            }
            catch (Exception e)
            {
                Log(e.Message);
                State.Set(VPNConnectionState.Error);
                return;
            }
            State.Set(VPNConnectionState.Initializing);
            process.ErrorDataReceived += (s, e) => { if (e.Data != null) Log(e.Data); };
            process.BeginErrorReadLine();
            Task.Run(() =>
            {
                string line;
                while ((line = process.StandardOutput.ReadLine()) != null)
                {
                    Log(line);
                    if (line.Contains("Initialization Sequence Completed") && !running)
                    {
                        running = true;
                        State.Set(VPNConnectionState.Running);
                    }
                }
                process.WaitForExit();
                End(false);
            });
        }

        public override void Disconnect()
        {
            if (process == null) return;
            try { process.Kill(); } catch (InvalidOperationException) { }
            End(true);
        }

        /// <summary>Reports the end once, whether Disconnect or the program's exit comes first.</summary>
        private void End(bool disconnected)
        {
            if (Interlocked.Exchange(ref ended, 1) == 1) return;
            if (running || disconnected)
            {
                State.Set(VPNConnectionState.Stopping);
                State.Set(VPNConnectionState.Stopped);
            }
            else
                State.Set(VPNConnectionState.Error);
        }

        private void Log(string line)
        {
            lock (this) File.AppendAllText(logFile, line + Environment.NewLine);
            logHandler?.Invoke(this, new LogEventArgs { MessageType = LogType.Log, Message = line });
        }
    }
}

namespace OpenVPN.States
{
    public enum VPNConnectionState { Initializing, Running, Stopping, Stopped, Error }

    public class StateSnapshot
    {
        public VPNConnectionState ConnectionState { get; internal set; }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public StateSnapshot NewState { get; internal set; }
    }

    public class State
    {
        public event EventHandler<StateChangedEventArgs> StateChanged;

        internal void Set(VPNConnectionState state)
            => StateChanged?.Invoke(this, new StateChangedEventArgs { NewState = new StateSnapshot { ConnectionState = state } });
    }
}
