/*
 * Two sources of a TV address. IpEndpoint always returns the fixed address it was built with.
 * HostNameEndpoint resolves its host name in the background on a self-rearming one-shot timer and
 * caches the latest address under lock(this). TryGetIP therefore never waits on DNS and returns
 * false only until the first lookup succeeds.
 */
namespace SyraTix
{
    using System;
    using System.Net;
    using System.Timers;

    using log4net;

    public class IpEndpoint : TvEndpoint
    {
        private readonly IPAddress ip;

        public IpEndpoint(IPAddress ip)
        {
            this.ip = ip;
        }

        public bool TryGetIP(out IPAddress ipAddress)
        {
            ipAddress = ip;
            return true;
        }

        public override string ToString()
        {
            return this.ip.ToString();
        }

    }

    public class HostNameEndpoint : TvEndpoint
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");

        private readonly string hostname;
        private IPAddress _resolvedIP;
        private readonly Timer _timer;

        public HostNameEndpoint(string hostname)
        {
            this.hostname = hostname;
            this._resolvedIP = null;

            this._timer = new Timer();
            this._timer.Elapsed += (timersender, args) =>
                {
                    // Lookups repeat every five minutes. Only a failure to start a lookup shortens
                    // the wait to 30 s; a failure inside the asynchronous callback keeps the
                    // five-minute wait.
                    var retryInterval = TimeSpan.FromMinutes(5d);
                    try
                    {
                        Dns.BeginGetHostAddresses(
                            this.hostname,
                            result =>
                                {
                                    try
                                    {
                                        var hostAddresses = Dns.EndGetHostAddresses(result);
                                        // Neither an empty result nor an exception in this
                                        // callback clears _resolvedIP, so a passing DNS failure
                                        // keeps the last known address.
                                        if (hostAddresses.Length == 0)
                                        {
                                            Logger.Warn(
                                                $"Received no IP for {this.hostname}");
                                        }
                                        else
                                        {
                                            if (hostAddresses.Length != 1)
                                            {
                                                Logger.Warn(
                                                    $"Received more than one IP for {this.hostname}, take first one");
                                            }

                                            // This lock pairs with the one in TryGetIP, so a
                                            // reader never sees the field while it is being
                                            // replaced.
                                            lock(this)
                                            {
                                                this._resolvedIP = hostAddresses[0];
                                            }
                                        }
                                    }
                                    catch(Exception e)
                                    {
                                        Logger.Warn(
                                             $"Could not resolve the hostname {this.hostname}, {e.Message} - {e}");
                                    }
                                },
                            new object());
                    }
                    catch(Exception e)
                    {
                        retryInterval = TimeSpan.FromSeconds(30d);
                        Logger.Error(
                            $"Could not start resolve the hostname {this.hostname} (retry in {retryInterval.TotalSeconds} seconds ); {e.Message}");
                    }
                    finally
                    {
                        // The timer is re-armed once the lookup has been started, not when it
                        // completes, so the spacing is counted from each start.
                        this._timer.Interval = retryInterval.TotalMilliseconds;
                        this._timer.Enabled = true;
                    }
                };

            this._timer.AutoReset = false;
            // No interval is set before this first start, so the first lookup uses the
            // System.Timers.Timer default of 100 ms.
            this._timer.Enabled = true;
        }
        
        public bool TryGetIP(out IPAddress ipAddress)
        {
            lock (this)
            {
                if (this._resolvedIP != null)
                {
                    ipAddress = this._resolvedIP;
                    return true;
                }
            }

            ipAddress = null;
            return false;
        }

        public override string ToString()
        {
            return this.hostname;
        }

    }
}
