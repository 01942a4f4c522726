/*
 * Shows a URL or on-screen text on a TV in two steps: it loads the content into the local HbbTV
 * web server, then sends the TV an HTTP launch request that carries this machine's IPv4 address.
 * ShowLink does this at once. DisplayAllOsdText instead collects text under _lock, and a
 * half-second one-shot timer hands it to DisplayOsdText, so a burst of texts is shown as one
 * message. Both paths look up the local address first and stop with a warning when none is found.
 * Both only log failures and never throw.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using HbbtvWebsiteProvider;
using log4net;
using SyraTix.Interfaces;
using TvHttpClient;
using static System.String;
using static HbbtvWebsiteProvider.Mode;
using Timer = System.Timers.Timer;

namespace SyraTix.Controls
{
    using System.Threading.Tasks;

    public class HbbTvControl : ControlBase, IHbbtvControl
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        private readonly ITvHttpClient _httpClient;

        private readonly object _lock = new object();
        private readonly TvConnector _tvconnector;
        private readonly HbbTvWebserverConfiguration _hbbTvWebserver;
        private Task _task;
        private Timer _timer;

        private string _text = Empty;

        public HbbTvControl(
            TvConnector tvconnector,
            HbbTvWebserverConfiguration hbbTvWebserver,
            ITvHttpClient httpClient
            ) : base(httpClient)
        {
            this._tvconnector = tvconnector;
            this._hbbTvWebserver = hbbTvWebserver;
            this._httpClient = httpClient;
        }

        public void ShowLink(string url)
        {
            try
            {
                // The same address is used to configure the web server and is sent to the TV in
                // the launch body, so both must agree.
                var kimIp = this.GetLocalIpAddress();
                if (kimIp == null)
                {
                    Logger.Warn("Failed to show link b/c unable to detect local ip");
                    return;
                }

                // Configure runs before the launch request, so the server already holds this URL
                // in Url mode for this TV's number index when the TV is told to start the app.
                this._hbbTvWebserver.Configure(url, Url, kimIp, this._tvconnector.TvNumber.Index);
                Logger.Info("HbbTv Webserver started");

                var result = this.StartHbbtvApp(this._tvconnector.TvIp, kimIp);
                // Any state other than Success is logged as an error here, not only ConnectFailed;
                // ConnectFailed also gets its own warning inside StartHbbtvApp.
                if (result != HttpErrorStates.Success)
                {
                    Logger.ErrorFormat("Could not show link text: {0}, response: {1} ", url, result);
                }
            }
            catch (Exception ex)
            {
                // since this call returns before the hbbtvapp is really open, this exception is ok
                Logger.Warn(
                    "Url: try to read networkstream but exception ist thrown - hbbTvApp may not have been confirmed yet",
                    ex);
            }
        }

        public void DisplayAllOsdText(string text)
        {
            lock (this._lock)
            {
                // Text is appended rather than replaced, so pieces that arrive before the timer
                // fires are shown together in order: "A" followed by "B" within half a second
                // displays "AB".
                this._text += text;

                // A null timer means no flush is pending. DisplayOsdText clears the field when it
                // takes the text, so the first call after a flush builds a new timer.
                if (this._timer == null)
                {
                    this._timer = new Timer
                                      {
                                          AutoReset = false
                                      };
                    this._timer.Elapsed += (sender, args) =>
                    {
                        try
                        {
                            this.DisplayOsdText();
                        }
                        catch (Exception e)
                        {
                            Logger.Fatal(@"XQZ: " + e);
                            throw e;
                        }
                    };

                    this._timer.Interval = TimeSpan.FromSeconds(0.5)
                        .TotalMilliseconds;
                }
                else
                {
                    // Stop followed by Start restarts the full 0.5 s countdown, so each new piece
                    // delays the flush: calls at 0 s and 0.3 s give one display at about 0.8 s.
                    this._timer.Stop();
                }
                this._timer.Start();
            }
        }

        private void DisplayOsdText()
        {
            string text;
            lock (this._lock)
            {
                // The text is taken, the buffer emptied and the timer dropped under the same lock
                // that DisplayAllOsdText uses. Text appended after this point therefore goes into
                // a new batch with a new timer. The slower network calls below run outside the
                // lock.
                text = this._text;
                this._text = Empty;

                this._timer.Dispose();
                this._timer = null;
            }

            try
            {
                var kimIp = this.GetLocalIpAddress();
                if (kimIp == null)
                {
                    Logger.Warn("Failed to display hbbtv osd message b/c unable to detect local ip");
                    return;
                }

                this._hbbTvWebserver.Configure(text, Osd, kimIp, this._tvconnector.TvNumber.Index);

                var result = this.StartHbbtvApp(this._tvconnector.TvIp, kimIp);
                if (result != HttpErrorStates.Success)
                {
                    Logger.ErrorFormat("Could not display OSD text: {0}, response: {1} ", text, result);
                }
            }
            catch (Exception ex)
            {
                // since this call returns before the hbbtvapp is really open, this exception is ok
                Logger.Warn(
                    "OSD-Text: try to read networkstream but exception is thrown - hbbTvApp may not have been confirmed yet",
                    ex);
            }
        }

        private IPAddress GetLocalIpAddress()
        {
            try
            {
                var host = Dns.GetHostEntry(Empty);
                // The first IPv4 entry in AddressList wins and IPv6 entries are skipped, so on a
                // machine with several adapters the list order decides which address the TV is
                // given.
                foreach (var ip in host.AddressList)
                {
                    if (ip.AddressFamily == AddressFamily.InterNetwork)
                    {
                        return ip;
                    }
                }
                Logger.Warn("No network adapters with an IPv4 address in the system");
            }
            catch(Exception e)
            {
                Logger.Warn($"Failed to get local ip {e.Message} - {e}");
            }

            // Null stands for both cases, no IPv4 address and a failed lookup; each caller treats
            // it as a reason to skip the display.
            return null;
        }

        private HttpErrorStates StartHbbtvApp(IPAddress tvIpAddress, IPAddress kimDeviceIpAddress)
        {
            // The DIAL launch request goes to port 55000 on the TV; its Content-Length counts the
            // UTF-8 bytes of the body that follows the header.
            var body = this.ContentStringProvider.GetLaunchCmd(kimDeviceIpAddress.ToString(), this._tvconnector.TvNumber.Index) + "\r\n";
            // Example: a 10-character ASCII launch command plus the appended CRLF gives
            // "Content-Length: 12"; a non-ASCII character such as "é" counts as two bytes.
            var content =
                $"POST /nrc/dial/HbbTV HTTP/1.1\r\nHOST: {tvIpAddress}:55000\r\nContent-Length: {Encoding.UTF8.GetByteCount(body)}\r\n\r\n{body}";

            HttpErrorStates error;
            // The outcome comes back through the out parameter rather than as an exception, and
            // only that state is used here.
            this._httpClient.SendRequest(content, tvIpAddress, out error);
            if (error == HttpErrorStates.ConnectFailed)
            {
                Logger.Warn($"Connect to tv {tvIpAddress} failed, unable to start hbbTvApp");
            }
            return error;
        }
    }
}
