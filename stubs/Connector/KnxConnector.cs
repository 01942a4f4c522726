// Stand-in for the device's native KNX connector, which cannot be had here. It plays the
// connector's end of the host's UDP protocol on 127.0.0.1:52162 from a settings file: it answers
// the host's Hello and requests, checks and records the bus writes, and sends bus values and the
// Exit request to the host.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using IscAppConnectorHost;
using IscAppConnectorHost.Messages;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Connector
{
    /// <summary>
    /// The device's parameters and the DPT ("main.sub") of each app object, the same for every TV.
    /// </summary>
    public class ConnectorSettings
    {
        public string ConfigRootPath = "";
        public Dictionary<uint, int> NumberParameters = new Dictionary<uint, int>();
        public Dictionary<uint, string> IpParameters = new Dictionary<uint, string>();
        public Dictionary<uint, string> TextParameters = new Dictionary<uint, string>();
        public Dictionary<uint, string> Dpts = new Dictionary<uint, string>();
    }

    public class KnxConnector : IDisposable
    {
        public const int Port = 52162;
        private const int MaxTextLength = 14;
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateParseHandling = DateParseHandling.None };

        private readonly ConnectorSettings _settings;
        private readonly UdpClient _udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, Port));
        private readonly List<KeyValuePair<uint, object>> _writes = new List<KeyValuePair<uint, object>>();
        private readonly TaskCompletionSource<bool> _goodBye = new TaskCompletionSource<bool>();
        private IPEndPoint _host;
        private int _lastId;

        public KnxConnector(ConnectorSettings settings)
        {
            _settings = settings;
            Directory.CreateDirectory(settings.ConfigRootPath);
            Task.Run(ReceiveLoop);
        }

        /// <summary>
        /// Completes when the host says GoodBye.
        /// </summary>
        public Task GoodBye
        {
            get { return _goodBye.Task; }
        }

        /// <summary>
        /// The accepted bus writes, oldest first.
        /// </summary>
        public List<KeyValuePair<uint, object>> Writes
        {
            get { lock (_writes) return _writes.ToList(); }
        }

        /// <summary>
        /// Sends "co value" to the host as a bus value typed by the object's DPT.
        /// </summary>
        public void SendValue(string line)
        {
            var parts = line.Trim().Split(new[] {' '}, 2);
            var co = uint.Parse(parts[0]);
            var type = WireType(co);
            var text = parts.Length > 1 ? parts[1] : "";
            SendToHost(new Request
            {
                Id = NextId(),
                Method = "OnValueReceived",
                ParameterList = new[]
                {
                    new Parameter {Type = "DWord", Value = co},
                    new Parameter {Type = type, Value = ParseValue(type, text)}
                }
            });
        }

        public void RequestExit()
        {
            SendToHost(new Request {Id = NextId(), Method = "Exit"});
        }

        private string NextId()
        {
            return "Connector_" + Interlocked.Increment(ref _lastId);
        }

        private static object ParseValue(string type, string text)
        {
            switch (type)
            {
                case "Boolean":
                    return text == "1" || (text != "0" && bool.Parse(text));
                case "Byte":
                case "Word":
                case "DWord":
                case "Long":
                    return long.Parse(text, CultureInfo.InvariantCulture);
                case "Float":
                    return double.Parse(text, CultureInfo.InvariantCulture);
                default:
                    return text;
            }
        }

        /// <summary>
        /// (main &lt;&lt; 16) | sub of the object's DPT, 0 when the object has none.
        /// </summary>
        private int GetCoDpt(uint co)
        {
            string dpt;
            if (!_settings.Dpts.TryGetValue(co % 100, out dpt))
            {
                return 0;
            }
            var parts = dpt.Split('.');
            return (int.Parse(parts[0]) << 16) | int.Parse(parts[1]);
        }

        /// <summary>
        /// The wire type the host uses for the object's DPT.
        /// </summary>
        private string WireType(uint co)
        {
            switch (GetCoDpt(co) >> 16)
            {
                case 0:
                    throw new ArgumentException(string.Format("CO {0} has no DPT", co));
                case 1:
                    return "Boolean";
                case 7:
                    return "Word";
                case 8:
                case 13:
                    return "Long";
                case 9:
                case 14:
                    return "Float";
                case 10:
                    return "TimeOfDay";
                case 11:
                    return "DateTime";
                case 12:
                case 15:
                case 27:
                case 30:
                case 232:
                    return "DWord";
                case 16:
                    return "String";
                default:
                    return "Byte";
            }
        }

        private string CheckWrite(uint co, Parameter value)
        {
            if (GetCoDpt(co) == 0)
            {
                return NativeHostWriteValueResponse.CoNotAvailable.ToString();
            }
            if (value.Type != WireType(co))
            {
                return NativeHostWriteValueResponse.TypeMismatch.ToString();
            }
            var tooLarge = value.Type == "String" ? ((string)value.Value).Length > MaxTextLength
                : value.Type == "Byte" ? Convert.ToInt64(value.Value) > byte.MaxValue
                : value.Type == "Word" && Convert.ToInt64(value.Value) > ushort.MaxValue;
            return tooLarge ? NativeHostWriteValueResponse.ValueOutOfRange.ToString() : "";
        }

        private Response Answer(Request request)
        {
            var response = new Response {Id = request.Id, Error = ""};
            var number = request.ParameterList == null ? 0 : Convert.ToUInt32(request.ParameterList[0].Value);
            string text;
            int value;
            switch (request.Method)
            {
                case "GetCoDpt":
                    response.Result = GetCoDpt(number);
                    break;
                case "GetNumberParameter":
                    response.Result = _settings.NumberParameters.TryGetValue(number, out value) ? value : 0;
                    break;
                case "GetIpParameter":
                    response.Result = _settings.IpParameters.TryGetValue(number, out text) ? text : "0.0.0.0";
                    break;
                case "GetTextParameter":
                    response.Result = _settings.TextParameters.TryGetValue(number, out text) ? text : "";
                    break;
                case "GetConfigRootPath":
                    response.Result = _settings.ConfigRootPath;
                    break;
                case "WriteValue":
                    response.Error = CheckWrite(number, request.ParameterList[1]);
                    response.Result = response.Error == "";
                    if (response.Error == "")
                    {
                        lock (_writes) _writes.Add(new KeyValuePair<uint, object>(number, request.ParameterList[1].Value));
                        Console.WriteLine("CO {0} = {1}", number, request.ParameterList[1].Value);
                    }
                    else
                    {
                        Console.WriteLine("CO {0} rejected {1}: {2}", number, request.ParameterList[1].Value, response.Error);
                    }
                    break;
                default:
                    response.Error = "Unknown method " + request.Method;
                    break;
            }
            return response;
        }

        private void OnStatus(StatusMessage status, IPEndPoint sender)
        {
            Console.WriteLine("{0} from the host", status.MessageType);
            if (status.MessageType == "Hello")
            {
                _host = new IPEndPoint(sender.Address, status.Port);
                SendToHost(new StatusMessage {MessageType = "HelloAgain", Port = Port, State = AppState.Running});
            }
            else if (status.MessageType == "GoodBye")
            {
                _goodBye.TrySetResult(true);
            }
        }

        private void SendToHost(object message)
        {
            if (_host == null)
            {
                throw new InvalidOperationException("No host has said Hello yet");
            }
            Send(message, _host);
        }

        private void Send(object message, IPEndPoint to)
        {
            var data = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(message, JsonSettings));
            _udp.Send(data, data.Length, to);
        }

        private async Task ReceiveLoop()
        {
            while (true)
            {
                UdpReceiveResult datagram;
                try
                {
                    datagram = await _udp.ReceiveAsync();
                }
                catch (ObjectDisposedException)
                {
                    return;
                }
                catch (SocketException)
                {
                    continue;
                }
                var message = JsonConvert.DeserializeObject<JObject>(Encoding.UTF8.GetString(datagram.Buffer), JsonSettings);
                if (message["MessageType"] != null)
                {
                    OnStatus(message.ToObject<StatusMessage>(), datagram.RemoteEndPoint);
                }
                else if (message["Method"] != null)
                {
                    Send(Answer(message.ToObject<Request>()), datagram.RemoteEndPoint);
                }
            }
        }

        public void Dispose()
        {
            _udp.Dispose();
        }
    }
}
