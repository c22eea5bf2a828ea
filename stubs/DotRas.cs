// Stand-in for DotRas (Windows RAS dial-up and its VPN miniport devices), which has no counterpart
// off Windows. Phone books and connections live in this process's memory: a dial checks the entry
// and the credentials, walks the dial states and registers an active connection; no tunnel is made.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;

namespace DotRas
{
    public enum RasVpnStrategy { PptpOnly, L2tpOnly }
    public enum RasEncryptionType { RequireMax }
    public enum RasPreSharedKey { Client }
    public enum RasDeviceType { Vpn }
    public enum RasProjectionType { IP }

    public enum RasConnectionState
    {
        OpenPort, PortOpened, ConnectDevice, DeviceConnected, AllDevicesConnected, Authenticate, AuthNotify,
        AuthRetry, AuthCallback, AuthChangePassword, AuthProject, AuthLinkSpeed, AuthAck, RetryAuthentication,
        Authenticated, PrepareForCallback, WaitForModemReset, WaitForCallback, Projected, Interactive,
        PasswordExpired, ReAuthenticate, CallbackSetByCaller, Connected
    }

    public class RasDevice
    {
        public string Name { get; private set; }
        public RasDeviceType DeviceType { get; private set; }

        /// <summary>
        /// Always gives these two fixed VPN miniports. DotRas lists the devices actually installed
        /// on the computer.
        /// </summary>
        public static ReadOnlyCollection<RasDevice> GetDevices() => Array.AsReadOnly(new[]
        {
            new RasDevice { Name = "WAN Miniport (PPTP)", DeviceType = RasDeviceType.Vpn },
            new RasDevice { Name = "WAN Miniport (L2TP)", DeviceType = RasDeviceType.Vpn }
        });
    }

    public class RasEntryOptions
    {
        public bool UsePreSharedKey { get; set; }
    }

    public class RasEntry
    {
        public string Name { get; private set; }
        public RasDevice Device { get; private set; }
        public RasEncryptionType EncryptionType { get; set; }
        public RasEntryOptions Options { get; } = new RasEntryOptions();

        /// <summary>
        /// serverAddress and strategy are dropped, so the entry keeps neither. DotRas stores the
        /// server as the entry's PhoneNumber and the strategy as its VpnStrategy.
        /// </summary>
        public static RasEntry CreateVpnEntry(string name, string serverAddress, RasVpnStrategy strategy, RasDevice device)
            => new RasEntry { Name = name, Device = device };

        /// <summary>No tunnel is negotiated here, so the key is accepted and not kept.</summary>
        public bool UpdateCredentials(RasPreSharedKey key, string value) => true;
    }

    /// <summary>The user's phone book; its entries are shared by every instance in the process.</summary>
    public class RasPhoneBook : IDisposable
    {
        private const string UserPhoneBook = "rasphone.pbk";
        private static readonly List<RasEntry> entries = new List<RasEntry>();
        public string Path { get; private set; }
        public ICollection<RasEntry> Entries { get; private set; }

        public void Open()
        {
            Path = UserPhoneBook;
            Entries = entries;
        }

        internal static RasEntry Find(string path, string name)
        {
            return path == UserPhoneBook ? entries.FirstOrDefault(e => e.Name == name) : null;
        }

        public void Dispose() { }
    }

    /// <summary>Stands for one dial; it holds the connection once the dial has completed.</summary>
    public class RasHandle
    {
        internal RasConnection Connection;
        internal event Action Changed;
        internal void Raise() => Changed?.Invoke();
    }

    public class RasConnection
    {
        private static readonly List<RasConnection> active = new List<RasConnection>();
        private readonly RasHandle handle;
        internal bool HungUp;
        public string EntryName { get; }

        internal RasConnection(string entryName, RasHandle handle)
        {
            EntryName = entryName;
            this.handle = handle;
            lock (active) active.Add(this);
        }

        public static ReadOnlyCollection<RasConnection> GetActiveConnections()
        {
            lock (active) return active.ToList().AsReadOnly();
        }

        /// <summary>No IP address is negotiated here, so there is no projection to give.</summary>
        public object GetProjectionInfo(RasProjectionType type) => null;

        public void HangUp()
        {
            lock (active)
            {
                if (!active.Remove(this)) return;
                HungUp = true;
            }
            handle.Raise();
        }
    }

    public class StateChangedEventArgs : EventArgs
    {
        public RasConnectionState State { get; internal set; }
    }

    public class DialCompletedEventArgs : EventArgs
    {
        public bool Cancelled { get; internal set; }
        public bool TimedOut { get; internal set; }
        public Exception Error { get; internal set; }
    }

    public class RasConnectionEventArgs : EventArgs
    {
        public RasConnection Connection { get; internal set; }
    }

    public class RasDialer : IDisposable
    {
        private volatile bool cancelled;
        public string PhoneBookPath { get; set; }
        public string EntryName { get; set; }
        public NetworkCredential Credentials { get; set; }
        /// <summary>
        /// Timeout is never read here, so a dial never times out and TimedOut stays false. In
        /// DotRas, a dial still pending after Timeout milliseconds ends with DialCompleted
        /// reporting TimedOut.
        /// </summary>
        public int Timeout { get; set; }
        public event EventHandler<StateChangedEventArgs> StateChanged;
        public event EventHandler<DialCompletedEventArgs> DialCompleted;

        public RasHandle DialAsync()
        {
            var handle = new RasHandle();
            Task.Run(() => Dial(handle));
            return handle;
        }

        private void Dial(RasHandle handle)
        {
            var result = new DialCompletedEventArgs();
            // Only the entry's presence and a non-empty user name and password are checked, so any
            // such pair connects. In DotRas, the VPN server authenticates the credentials.
            if (RasPhoneBook.Find(PhoneBookPath, EntryName) == null)
                result.Error = new InvalidOperationException("The entry '" + EntryName + "' is not in the phone book.");
            else if (string.IsNullOrEmpty(Credentials?.UserName) || string.IsNullOrEmpty(Credentials.Password))
                result.Error = new UnauthorizedAccessException("The user name or password is not valid.");
            else
            {
                foreach (RasConnectionState state in new[] { RasConnectionState.OpenPort, RasConnectionState.PortOpened,
                    RasConnectionState.ConnectDevice, RasConnectionState.DeviceConnected, RasConnectionState.AllDevicesConnected,
                    RasConnectionState.Authenticate, RasConnectionState.Authenticated })
                {
                    if (cancelled) break;
                    StateChanged?.Invoke(this, new StateChangedEventArgs { State = state });
                }
                result.Cancelled = cancelled;
                if (!cancelled)
                {
                    handle.Connection = new RasConnection(EntryName, handle);
                    StateChanged?.Invoke(this, new StateChangedEventArgs { State = RasConnectionState.Projected });
                    StateChanged?.Invoke(this, new StateChangedEventArgs { State = RasConnectionState.Connected });
                    handle.Raise();
                }
            }
            DialCompleted?.Invoke(this, result);
        }

        public void DialAsyncCancel() => cancelled = true;

        public void Dispose() { }
    }

    /// <summary>
    /// Raises Connected and Disconnected for the connection of its Handle; a dial that completed
    /// before the Handle was set is raised when it is set.
    /// </summary>
    public class RasConnectionWatcher : IDisposable
    {
        private RasHandle handle;
        private bool connectedRaised, disconnectedRaised;
        public bool EnableRaisingEvents { get; set; }
        public event EventHandler<RasConnectionEventArgs> Connected;
        public event EventHandler<RasConnectionEventArgs> Disconnected;
#pragma warning disable 67 // no watch fails here
        public event EventHandler<ErrorEventArgs> Error;
#pragma warning restore 67

        public RasHandle Handle
        {
            get => handle;
            set
            {
                handle = value;
                handle.Changed += Check;
                Check();
            }
        }

        /// <summary>Stops watching: nothing more is raised.</summary>
        public void Dispose()
        {
            if (handle != null) handle.Changed -= Check;
        }

        private void Check()
        {
            RasConnection connection = handle.Connection;
            bool connected, disconnected;
            lock (this)
            {
                if (!EnableRaisingEvents || connection == null) return;
                connected = !connectedRaised;
                disconnected = connection.HungUp && !disconnectedRaised;
                connectedRaised = true;
                disconnectedRaised |= disconnected;
            }
            if (connected) Connected?.Invoke(this, new RasConnectionEventArgs { Connection = connection });
            if (disconnected) Disconnected?.Invoke(this, new RasConnectionEventArgs { Connection = connection });
        }
    }
}
