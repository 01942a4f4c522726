// Stand-in for the network TV, which cannot be had here. It plays the TV's SOAP control service
// and HbbTV launch on <ip>:55000 and its Wake-on-LAN on <ip>:9, keeps the TV's state and prints
// every change.
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace Tv
{
    public class TvStandIn : IDisposable
    {
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";
        private static readonly TimeSpan DigitTimeout = TimeSpan.FromSeconds(1.5);

        private readonly byte[] _mac;
        private readonly TcpListener _http;
        private readonly UdpClient _wakeOnLan;
        private DateTime _lastDigit = DateTime.MinValue;
        private uint _lastProgram = 1;

        public bool IsOn = true;
        public bool IsMuted;
        public int Volume = 20;
        public string Source = "TVD";
        public uint Program = 1;
        public string LaunchedPage;

        public TvStandIn(IPAddress ip, PhysicalAddress mac)
        {
            _mac = mac.GetAddressBytes();
            _http = new TcpListener(ip, 55000);
            _http.Start();
            _wakeOnLan = new UdpClient(new IPEndPoint(ip, 9));
            Task.Run(AcceptLoop);
            Task.Run(WakeOnLanLoop);
        }

        private void Changed(string what)
        {
            Console.WriteLine("TV: {0} (power {1}, volume {2}, muted {3}, source {4}, program {5})", what, IsOn ? "on" : "off", Volume, IsMuted, Source, Program);
        }

        private async Task WakeOnLanLoop()
        {
            while (true)
            {
                UdpReceiveResult packet;
                try
                {
                    packet = await _wakeOnLan.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                // A magic packet: 6 bytes 0xFF, then the MAC 16 times.
                var data = packet.Buffer;
                var isMagic = data.Length >= 102 && data.Take(6).All(b => b == 0xFF)
                              && Enumerable.Range(1, 16).All(i => data.Skip(i * 6).Take(6).SequenceEqual(_mac));
                if (isMagic)
                {
                    lock (this)
                    {
                        IsOn = true;
                        Changed("woken by Wake-on-LAN");
                    }
                }
            }
        }

        private async Task AcceptLoop()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await _http.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Serve(client));
            }
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                var request = ReadRequest(stream);
                if (request == null)
                {
                    var timeout = Encoding.UTF8.GetBytes(Reply("408 Request Timeout", ""));
                    stream.Write(timeout, 0, timeout.Length);
                    return;
                }
                var firstLine = request.Substring(0, Math.Max(0, request.IndexOf("\r\n", StringComparison.Ordinal)));
                var bodyStart = request.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                var body = bodyStart < 0 ? "" : request.Substring(bodyStart + 4);
                string response;
                lock (this)
                {
                    if (firstLine.StartsWith("POST /pac/control_0 "))
                    {
                        response = IsOn ? Control(body) : Reply("400 Bad Request", "");
                    }
                    else if (firstLine.StartsWith("POST /nrc/dial/HbbTV "))
                    {
                        response = Launch(body);
                    }
                    else
                    {
                        response = Reply("404 Not Found", "");
                    }
                }
                var bytes = Encoding.UTF8.GetBytes(response);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        /// <summary>
        /// The header, then the body up to its Content-Length; null when the client sends nothing
        /// more for a moment before the body is complete.
        /// </summary>
        private static string ReadRequest(NetworkStream stream)
        {
            var received = new StringBuilder();
            var buffer = new byte[4096];
            while (true)
            {
                var text = received.ToString();
                var headerEnd = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                if (headerEnd >= 0)
                {
                    stream.ReadTimeout = 300;
                    var length = text.Split("\r\n").Where(line => line.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase))
                        .Select(line => int.Parse(line.Substring(15).Trim())).FirstOrDefault();
                    if (Encoding.UTF8.GetByteCount(text.Substring(headerEnd + 4)) >= length)
                    {
                        return text;
                    }
                }
                int n;
                try
                {
                    n = stream.Read(buffer, 0, buffer.Length);
                }
                catch (Exception) when (headerEnd >= 0)
                {
                    return null;
                }
                if (n == 0)
                {
                    return text;
                }
                received.Append(Encoding.UTF8.GetString(buffer, 0, n));
            }
        }

        private static string Reply(string status, string body)
        {
            return string.Format("HTTP/1.1 {0}\r\nContent-Type: text/xml; charset=\"utf-8\"\r\nContent-Length: {1}\r\nConnection: close\r\n\r\n{2}",
                status, Encoding.UTF8.GetByteCount(body), body);
        }

        private static string Envelope(string content)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
                   content + "</s:Body></s:Envelope>";
        }

        private static string Unsupported()
        {
            return Reply("500 Internal Server Error", Envelope("<s:Fault><faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail>" +
                "<UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\"><errorCode>751</errorCode><errorDescription>Unsupported feature</errorDescription></UPnPError>" +
                "</detail></s:Fault>"));
        }

        private string Control(string body)
        {
            var xml = new XmlDocument();
            xml.LoadXml(body);
            var command = xml.GetElementsByTagName("X_CtrlCmd").Item(0)?.InnerText;
            if (command != null)
            {
                if (!Execute(command))
                {
                    return Unsupported();
                }
                Changed(command);
                return Reply("200 OK", Envelope(string.Format("<X_SendCtrlCmdResponse xmlns=\"{0}\"></X_SendCtrlCmdResponse>", NamespaceXml)));
            }
            var result = Inquire(xml.GetElementsByTagName("X_InquiryCmd").Item(0)?.InnerText);
            if (result == null)
            {
                return Unsupported();
            }
            return Reply("200 OK", Envelope(string.Format("<X_SendInquiryCmdResponse xmlns=\"{0}\"><X_InquiryCmdResult>{1}</X_InquiryCmdResult></X_SendInquiryCmdResponse>", NamespaceXml, result)));
        }

        private bool Execute(string command)
        {
            var parts = command.Split(':');
            switch (parts[0])
            {
                case "PAC_POF":
                    IsOn = false;
                    return true;
                case "PAC_AMT":
                    IsMuted = parts[1] == "1";
                    return true;
                case "PAC_AVL":
                    Volume = int.Parse(parts[1]);
                    return true;
                case "PAC_ICH":
                    // Digits typed within a moment of each other make one program number.
                    var digit = uint.Parse(parts[1]);
                    SetProgram(DateTime.UtcNow - _lastDigit < DigitTimeout ? Program * 10 + digit : digit);
                    _lastDigit = DateTime.UtcNow;
                    return true;
                case "PAC_CHU":
                    SetProgram(Program + 1);
                    return true;
                case "PAC_CHD":
                    SetProgram(Math.Max(1, Program - 1));
                    return true;
                case "PAC_LCH":
                    SetProgram(_lastProgram);
                    return true;
                case "PAC_IMS":
                    Source = parts[1];
                    return true;
                default:
                    return false;
            }
        }

        private void SetProgram(uint program)
        {
            if (program != Program)
            {
                _lastProgram = Program;
            }
            Program = program;
        }

        private string Inquire(string query)
        {
            switch (query)
            {
                case "QPW":
                    return "QPW:1";
                case "QAM":
                    return IsMuted ? "QAM:1" : "QAM:0";
                case "QAV":
                    return string.Format("QAV:{0:000}", Volume);
                case "QMI":
                    return "QMI:" + Source;
                case "QCH":
                    return "QCH:" + Program;
                default:
                    return null;
            }
        }

        /// <summary>
        /// The launch body is an application information table; its URL base and location name
        /// the page.
        /// </summary>
        private string Launch(string body)
        {
            var xml = new XmlDocument();
            xml.LoadXml(body.Trim());
            LaunchedPage = xml.GetElementsByTagName("mhp:URLBase").Item(0)?.InnerText + xml.GetElementsByTagName("mhp:applicationLocation").Item(0)?.InnerText;
            Changed("HbbTV launch of " + LaunchedPage);
            return Reply("201 Created", "");
        }

        public void Dispose()
        {
            _http.Stop();
            _wakeOnLan.Dispose();
        }
    }
}
