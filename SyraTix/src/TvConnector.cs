/*
 * Tracks whether a TV answers pings and reports changes. StartConnectCyclically arms a one-shot
 * timer that fires after 1 ms and is re-armed for 5 s after each check. Each check asks the
 * TvEndpoint for an address, pings it with a 500 ms timeout and passes the outcome to
 * HandleConnectionState. That method acts only when the outcome differs from the previous one: it
 * updates IsConnected, looks up the MAC after a successful ping, and raises OnMacChanged,
 * ConnectionStateChange and, on loss of contact, a TvComm error.
 */
namespace SyraTix
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Threading.Tasks;
    using System.Timers;

    using Common;

    using ErrorInformationHandler;

    using log4net;

    using Timer = System.Timers.Timer;

    public class TvConnector
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        private readonly DeviceConfigurationReader _deviceConfigurationReader = new DeviceConfigurationReader();

        /// <summary>
        ///     Flag that tells whether the device runs in low monitoring mode
        /// </summary>
        private readonly bool _isLoMo;

        /// <summary>
        ///     Timer used to detect device connection via Ping
        /// </summary>
        private readonly Timer _timer;

        /// <summary>
        /// The identify task.
        /// </summary>
        private Task _identifyTask;

        private readonly TvEndpoint _tvEndpoint;

        /// <summary>
        ///     Flag that indicator if communication error was already logged; use to received error endless loop
        /// </summary>
        private bool _errorlogged;

        /// <summary>
        ///     Last known ping state of the device
        /// </summary>
        private bool? _isPingable;

        private object _startStopMutex;
        private bool _stopped;

        public TvConnector(TvEndpoint ipOrHost, PhysicalAddress initialMac, bool isLoMo, TvNumber tv)
        {
            this._startStopMutex = new object();
            this._isLoMo = isLoMo;
            this._tvEndpoint = ipOrHost;
            this._timer = new Timer();
            this.TvNumber = tv;

            this.CurrentMac = initialMac;

            // Low monitoring who has no Mac -> assume is connected
            if (this._isLoMo == true)
            {
                // Only IsConnected is preset here; _isPingable stays null. The first check
                // therefore still raises ConnectionStateChange, so in LoMo mode a failed first
                // ping reports a disconnect.
                this.IsConnected = true;
            }
        }

        /// <summary>
        /// This event and OnMacChanged start with an empty handler, so both can be raised without a
        /// null check even when nothing is subscribed.
        /// </summary>
        public event EventHandler ConnectionStateChange = (e, a) => { };

        /// <summary>
        /// The IP address of the tv.
        /// </summary>
        public IPAddress TvIp
        {
            // Each check sets this when the endpoint yields an address. It stays null until then
            // and keeps its last value when a later lookup fails.
            get;
            private set;
        }

        /// <summary>
        /// Nothing in this class changes this after construction; a new MAC found by
        /// HandleConnectionState is only reported through OnMacChanged.
        /// </summary>
        public PhysicalAddress CurrentMac { get; set; }
        public bool IsConnected { get; set; }

        public TvNumber TvNumber { get; }

        /// <summary>
        /// The event that is raised when the mac of the device mac has been changed.
        /// </summary>
        public event EventHandler OnMacChanged = (sender, args) => { };

        public void Stop()
        {
            lock (this._startStopMutex)
            {
                this._stopped = true;
                // The timer is disabled but not disposed. A check that is already running finds
                // _stopped set in HandleConnectionState and in its finally, so it neither raises
                // events nor re-arms.
                this._timer.Enabled = false;
                this._timer.Stop();
            }
        }
        
        public void StartConnectCyclically()
        {
            lock (this._startStopMutex)
            {
                this._stopped = false;
                this._timer.Elapsed += (timersender, args) =>
                    {
                        lock (this._startStopMutex)
                        {
                            if (this._stopped)
                            {
                                return;
                            }
                        }
                        try
                        {
                            IPAddress ip;
                            // An endpoint that cannot supply an address counts as a failed ping,
                            // so a host name that has not resolved yet reports the TV as
                            // disconnected.
                            if (!this._tvEndpoint.TryGetIP(out ip))
                            {
                                Logger.WarnFormat(
                                    $"StartConnectCyclically() failed to get IP for identifier {this._tvEndpoint}");
                                this.HandleConnectionState(false);
                                return;
                            }
                            this.TvIp = ip;
                            try
                            {
                                using var pingSender = new Ping();

                                Logger.Debug($"Before Ping to {ip}");
                                // Send blocks this timer thread for up to 500 ms. Any status other
                                // than Success, such as TimedOut, is treated as not connected.
                                var pingResult = pingSender.Send(this.TvIp, 500);
                                Logger.Debug($"After Ping to {ip}");

                                this.HandleConnectionState(pingResult.Status == IPStatus.Success);
                            }
                            catch(Exception e)
                            {
                                // Send failed, assume that is offline
                                Logger.Warn($"Failed to SendAsync Ping to {ip}, error: {e.Message}");
                                this.HandleConnectionState(false);
                            }
                        }
                        catch(Exception e)
                        {
                            Logger.Fatal($"unexpected exception: {this._tvEndpoint} {e}");
                            // The exception is rethrown after logging, but the finally below still
                            // re-arms the timer, so the cycle continues.
                            throw;
                        }
                        finally
                        {
                            try
                            {
                                lock (this._startStopMutex)
                                {
                                    if (!this._stopped)
                                    {
                                        // The next check starts 5 s after this one ends, so checks
                                        // never overlap and the real period is 5 s plus the
                                        // resolve and ping time.
                                        this._timer.Interval = TimeSpan.FromSeconds(5d).TotalMilliseconds;
                                        this._timer.Enabled = true;
                                    }
                                }
                            }
                            catch(ObjectDisposedException)
                            {
                                // ok, spooky but if core.Stop happens, this timer will be already disposed here ...
                                Logger.Error("Timer already disposed");
                            }
                            catch (Exception e)
                            {
                                Logger.Error($"Something went wrong while resetting the TvConnector._timer {e.Message}");
                            }
                        }
                    };

                this._timer.AutoReset = false;
                this._timer.Interval = 1D;
                this._timer.Enabled = true;

                Logger.InfoFormat("StartConnectCyclically() is called for TV with MAC: {0}", this.CurrentMac);
            }
        }

        private void HandleConnectionState(bool isPingSuccess)
        {
            lock (this._startStopMutex)
            {
                // A result that arrives after Stop is dropped, so a stopped connector raises no
                // events.
                if (this._stopped)
                {
                    return;
                }
            }

            if (isDebugEnabled)
            {
                Logger.Debug( $"Ping {this.TvNumber} {this._tvEndpoint} {(isPingSuccess ? "sucessfull" : "failed")}");
            }

            // _isPingable is null before the first check, so the first result always counts as a
            // change; later identical results return here without events.
            if (this._isPingable.HasValue && this._isPingable.Value == isPingSuccess)
            {
                // state is unchanged, nothing to do
                if (isDebugEnabled)
                {
                    Logger.Debug("Ping-state not changed, do not raise any events");
                }
                return;
            }

            this._isPingable = isPingSuccess;
            this.IsConnected = isPingSuccess;

            // launch MAC_CHANGED event
            PhysicalAddress newMac;
            // The MAC is looked up only after a successful ping. The chain stops if the lookup
            // fails or the MAC matches; the static Equals treats a null CurrentMac as different
            // from any MAC found.
            if (isPingSuccess
                && TvMacAddressProvider.GetMacAddressForIp(this.TvIp, out newMac)
                && !Equals(newMac, this.CurrentMac))
            {
                this.OnMacChanged(this, new NewMacDetectedEvent(newMac));
            }

            try
            {
                Logger.Info(
                    this.IsConnected 
                    ? $"Connected! {this.TvNumber} {this.TvIp}" 
                    : $"Disconnected! {this.TvNumber} {this.TvIp}");
                // An exception thrown by a subscriber lands in the catch below instead of ending
                // the check.
                this.ConnectionStateChange(this, new ConnectionStateChangeEvent(this.IsConnected));
                if (!this.IsConnected)
                {
                    ErrorPublisher.Raise(this, ErrorCodes.TvComm, this.TvNumber);
                }
            }
            catch (Exception e)
            {
                // Offline is raised on an exception only while the TV is not connected, so a
                // handler that throws after a successful ping raises no error.
                if (!this.IsConnected)
                {
                    ErrorPublisher.Raise(this, ErrorCodes.TvComm, this.TvNumber);
                }
                // List was disposed --> synchronisation issue with core.Stop
                Logger.Error(
                    $@"{TvNumber} IP:{this.TvIp} MAC:{this.CurrentMac} Connection failed! ex:{e.Message}");
            }
        }

        public class NewMacDetectedEvent : EventArgs
        {
            public readonly PhysicalAddress Mac;

            public NewMacDetectedEvent(PhysicalAddress mac)
            {
                this.Mac = mac;
            }
        }

        public class ConnectionStateChangeEvent : EventArgs
        {
            public readonly bool IsConnected;

            public ConnectionStateChangeEvent(bool isConnected)
            {
                this.IsConnected = isConnected;
            }
        }
    }
}
