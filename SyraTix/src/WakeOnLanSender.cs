/*
 * Sends a Wake-on-LAN packet for a MAC address several times in a row on a one-shot timer.
 * SendMagicPacket fills the shared buffer and arms the timer for 1 ms. Each Elapsed sends the
 * buffer over UDP, then in its finally counts the attempt and re-arms the timer until the count
 * reaches MaxRepeats. The timer object is the lock for _stopped and _sendCount, and the buffer is
 * the lock for its own contents.
 */
namespace SyraTix
{
    using System;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Timers;
    using log4net;
    using Timer = System.Timers.Timer;

    /// <summary>
    /// Sends a Wake-on-LAN packet to UDP port 9 three times, 100 ms apart: as a broadcast, unless the
    /// WAKE_ON_LAN_ADDRESS setting names another address.
    /// </summary>
    public class WakeOnLanSender
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");

        private static readonly TimeSpan SendInterval = TimeSpan.FromMilliseconds(100);

        private static readonly byte MaxRepeats = 3;

        private static IPAddress Destination
        {
            get
            {
                IPAddress address;
                // The setting is read on every use, so a change applies to the next send; an unset
                // or unparsable value falls back to broadcast.
                return IPAddress.TryParse(Environment.GetEnvironmentVariable("WAKE_ON_LAN_ADDRESS"), out address) ? address : IPAddress.Broadcast;
            }
        }

        private readonly Timer _timer;
        private bool _stopped;
        private readonly byte[] _magicPackage;
        private byte _sendCount;

        public WakeOnLanSender()
        {
            this._timer = new Timer();
            this._timer.AutoReset = false;
            this._timer.Interval = 1D;
            this._timer.Elapsed += (o, args) =>
            {
                try
                {
                    this.TimerOnElapsed(o, args);
                }
                catch (Exception e)
                {
                    Logger.Fatal(@"XQZ: " + e);
                    throw e;
                }
                };

            // The 102 bytes hold 6 bytes of 0xFF followed by 16 copies of the 6-byte MAC, all
            // written by SendMagicPacket.
            this._magicPackage = new byte[102];
        }

        private void TimerOnElapsed(object sender, ElapsedEventArgs e)
        {
            lock (this._timer)
            {
                if (this._stopped)
                {
                    return;
                }
            }

            try
            {
                using (var client = new UdpClient())
                {
                    try
                    {
                        client.Connect(Destination, 9);
                    }
                    catch (Exception)
                    {
                        Logger.Error($"Failed to connect to {Destination}:{9}");
                        // Returning inside the try still runs the finally, so a failed connect or
                        // send counts as one of the repeats.
                        return;
                    }

                    try
                    {
                        Logger.Info($"Send wol package");
                        lock (this._magicPackage)
                        {
                            client.Send(this._magicPackage, this._magicPackage.Length);
                        }
                    }
                    catch (Exception)
                    {
                        Logger.Error($"Failed to send wol-package to {Destination}:{9}");
                        return;
                    }
                }
            }
            finally
            {
                lock (this._timer)
                {
                    if (!this._stopped)
                    {
                        // Tracing the count: sends 1 and 2 re-arm the timer, and send 3 brings the
                        // count to MaxRepeats, which ends the series after three attempts.
                        this._sendCount++;
                        if (this._sendCount < MaxRepeats)
                        {
                            this._timer.Interval = SendInterval.TotalMilliseconds;
                            this._timer.Start();
                        }
                    }
                }
            }
        }

        public void Stop()
        {
            lock (this._timer)
            {
                this._stopped = true;
                this._timer.Stop();
            }
        }

        public void SendMagicPacket(PhysicalAddress mac)
        {
            Logger.Info($"Prepare magic package for MAC {mac}");
            lock (this._magicPackage)
            {
                var macBytes = mac.GetAddressBytes();
                // The MAC must supply at least 6 bytes. Copy i starts at offset 6 × i, so copy 1
                // fills bytes 6 to 11 and copy 16 fills bytes 96 to 101.
                for (var i = 0; i < 6; i++)
                {
                    this._magicPackage[i] = 255;
                }
                for (var i = 1; i <= 16; i++)
                {
                    for (var j = 0; j < 6; j++)
                    {
                        this._magicPackage[i * 6 + j] = macBytes[j];
                    }
                }
            }

            lock (this._timer)
            {
                // Resetting the count starts a new series of three. _stopped is never cleared, so
                // after Stop the timer still fires, but TimerOnElapsed returns at once and nothing
                // is sent.
                this._sendCount = 0;
                this._timer.Interval = 1D;
                this._timer.Start();
            }
        }
    }
}
