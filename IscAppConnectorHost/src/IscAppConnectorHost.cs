/*
 * Hosts a loaded app and relays its calls to the connector over an IConnection. It exchanges
 * Request and Response objects whose Method is the calling method's name and whose parameters
 * carry type tags from Helper. After Load creates the app, a timer sends Hello status messages
 * until HelloAgain arrives. If that reports Running, the app is initialised and run, and a
 * 30-second Ping timer keeps the link alive. Incoming OnValueReceived requests are decoded into
 * typed values from each CO's data point type, which is fetched once and cached. A GoodBye status
 * or an Exit request shuts the app down, sends GoodBye and sets the state to Exit, waking the
 * loader waiting on AppStateLocker.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Xml;
using IscAppConnectorHost.InformationProvider;
using IscAppConnectorHost.Messages;
using IIscAppLoaderInterfaces;
using log4net;

namespace IscAppConnectorHost
{
    /// <summary>
    /// Each public call checks its arguments locally before anything is sent. Most then send a
    /// synchronous request through _connection and convert the reply's Result to the return type.
    /// The SD card, serial port and platform properties are answered by local providers and never
    /// use the connection.
    /// </summary>
    internal class IscAppConnectorHost : IIscAppConnector, IDisposable
    {
        #region constants

        /// begin inclusive
        private const uint MinSupportedNumberParameterIndex = 1;

        /// end inclusive
        private const uint MaxSupportedNumberParameterIndex = 64;
        /// begin inclusive
        private const uint MinSupportedIpParameterIndex = 1;

        /// end inclusive
        private const uint MaxSupportedIpParameterIndex = 100;
        /// begin inclusive
        private const uint MinSupportedTextParameterIndex = 1;

        /// end inclusive
        private const uint MaxSupportedTextParameterIndex = 500;

        #endregion

        private static readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);
        /// <summary>
        /// Transport for every message. Its OnRequestReceived and OnStatusReceived events drive the
        /// app lifecycle, and Dispose disposes it.
        /// </summary>
        private readonly IConnection _connection;
        /// <summary>
        /// Built without a due time, so it stays idle until Load starts it; it is disposed once
        /// HelloAgain arrives.
        /// </summary>
        private readonly Timer _helloTimer;
        /// <summary>
        /// Period of the keep-alive ping. Each send through SendMessageToConnectorHost also pushes
        /// the next ping back by this amount.
        /// </summary>
        private static readonly TimeSpan PingDelay = TimeSpan.FromSeconds(30);
        /// <summary>
        /// Stays null until the app's Run has returned normally after HelloAgain, which is why
        /// Dispose and SendMessageToConnectorHost check it for null.
        /// </summary>
        private Timer _pingTimer;
        /// <summary>
        /// Single source of request ids for this host, also handed to the user partition provider,
        /// so requests built from it carry distinct ids.
        /// </summary>
        private readonly MsgIdManager _msgIdManager;
        private IIscApp _app;
        /// <summary>
        /// Starts as None and is only changed by Exit; every Hello message reports its current
        /// value.
        /// </summary>
        private AppState _appState;

        #region co validation

        /// <summary>
        /// Valid CO numbers run from 1 to 2048 inclusive. ThrowIfUnsupportedCo rejects 0 and
        /// anything above 2048 with ArgumentOutOfRangeException before a request is built.
        /// </summary>
        private const uint MinSupportedCo = 1;
        private const uint MaxSupportedCo = 2048;

        private static void ThrowIfUnsupportedCo(uint co, string parameterName)
        {
            if (co < MinSupportedCo || co > MaxSupportedCo)
            {
                throw new ArgumentOutOfRangeException(parameterName, string.Format(
                    "The given CO number {0} is outside of the supported range {1}-{2}", co, MinSupportedCo,
                    MaxSupportedCo));
            }
        }

        #endregion

        /// <summary>
        /// Convenience constructor that reaches the connector over UDP at the given address and
        /// port.
        /// </summary>
        public IscAppConnectorHost(IPAddress connectorAppAddress, int connectorAppPort)
            : this(new UdpConnection(connectorAppAddress, connectorAppPort))
        {
        }

        /// <summary>
        /// Holds the DPT for each CO, filled on first use by writes and by received values, which
        /// come from different threads. Nothing here removes entries.
        /// </summary>
        protected readonly ConcurrentDictionary<uint, DataPointType> _coDptMap = new ConcurrentDictionary<uint, DataPointType>();
        /// <summary>
        /// Queried on each access of IsSdCardPresent and SdCardPath; the instance lives as long as
        /// the host.
        /// </summary>
        private readonly SdCardInformationProvider _sdCardInformationProvider = new SdCardInformationProvider();
        private readonly SerialInterfaceInfoProvider _serialInterfaceInfoProvider = new SerialInterfaceInfoProvider();
        /// <summary>
        /// Monitor object for the shutdown handshake. Exit sets _appState to Exit and calls
        /// PulseAll while holding it, and the loader's Main waits on it until it sees Exit, so both
        /// sides must use this same object.
        /// </summary>
        internal readonly object AppStateLocker = new object();

        /// <summary>
        /// The event handlers are attached here, before Load starts the Hello timer that prompts
        /// the connector's status replies.
        /// </summary>
        public IscAppConnectorHost(IConnection connection)
        {
            _appState = AppState.None;
            _msgIdManager = new MsgIdManager();

            _connection = connection;
            _connection.OnRequestReceived += OnRequestReceived;
            _connection.OnStatusReceived += OnStatusReceived;
            // Each tick sends Hello with the receive port and the current state. Load starts the
            // ticks at a 10-second period.
            _helloTimer = new Timer(state =>
            {
                var message = new StatusMessage
                {
                    MessageType = "Hello",
                    Port = _connection.ReceivePort,
                    State = _appState
                };
                _connection.Send(message);
            });
        }

        /// <summary>
        /// Read by the loader's Main inside its wait loop on AppStateLocker.
        /// </summary>
        public AppState AppState { get { return _appState; } }

        /// <summary>
        /// Overload for callers that do not need the reply.
        /// </summary>
        private void SendMessageToConnectorHost(object message)
        {
            Response response;
            SendMessageToConnectorHost(message, out response);
        }

        /// <summary>
        /// A Request goes out through SendAndReceive, and the reply is returned. Any other message,
        /// such as a Response or a StatusMessage, is sent one-way and response is set to null.
        /// </summary>
        private void SendMessageToConnectorHost(object message, out Response response)
        {
            if (message is Request)
            {
                response = _connection.SendAndReceive((Request) message);
            }
            else
            {
                response = null;
                _connection.Send(message);
            }

            // reset ping counter
            if (_pingTimer != null)
            {
                // A send through this method restarts the 30-second countdown, so a ping follows
                // only after 30 s without such a send. Requests that call _connection directly do
                // not reset it.
                _pingTimer.Change(PingDelay, PingDelay);
            }
        }

        /// <summary>
        /// Because the message is a Request, it still goes through SendAndReceive, but the reply is
        /// thrown away.
        /// </summary>
        public void SendValueReadRequest(uint coId)
        {
            ThrowIfUnsupportedCo(coId, "coId");

            // Method becomes this method's own name, "SendValueReadRequest", and
            // SystemType2TypeName tags the uint CO as "DWord".
            var message = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[] {new Parameter {Type = Helper.SystemType2TypeName(coId.GetType()), Value = coId}}
            };
            SendMessageToConnectorHost(message);
        }

        public void WriteValue(uint coId, object value)
        {
            // GetRequestForWriteValue validates and converts the value; the Method name is only
            // added here, afterwards.
            var request = GetRequestForWriteValue(coId, value);

            request.Method = MethodBase.GetCurrentMethod().Name;
            var response = _connection.SendAndReceive(request);
            // Result is unboxed as bool. A false result with a non-empty Error is matched against
            // NativeHostWriteValueResponse names. A known name is logged and thrown as
            // ArgumentOutOfRangeException, while an unknown code is only logged. A false result
            // with an empty Error returns quietly.
            if (!(bool) response.Result && response.Error != string.Empty)
            {
                NativeHostWriteValueResponse nativeHostWriteValueResponse;
                if (Enum.TryParse(response.Error, out nativeHostWriteValueResponse))
                {
                    Log.ErrorFormat("WriteValue rejected (Reason: {0}), CoId: {1}, Value: {2} ", nativeHostWriteValueResponse.ToString("G"), coId, value);
                    throw new ArgumentOutOfRangeException("value", value, nativeHostWriteValueResponse.ToString("G"));
                }
                Log.ErrorFormat("Received unknown ErrorCode {0}", response.Error);
            }
        }

        /// <summary>
        /// Builds a request without a Method so that the caller can set one. It finds the CO's DPT,
        /// coerces the value to the CLR type for that DPT and tags it with the matching wire type.
        /// </summary>
        protected Request GetRequestForWriteValue(uint coId, object value)
        {
            ThrowIfUnsupportedCo(coId, "coId");
            if (value == null)
                throw new ArgumentNullException("value");

            DataPointType coDpt;
            // The first write to a CO costs an extra GetCoDpt round trip, and later writes hit the
            // cache. Two threads racing here may both fetch, and the later indexer assignment
            // simply overwrites.
            if (!_coDptMap.TryGetValue(coId, out coDpt))
            {
                coDpt = GetCoDpt(coId);
                _coDptMap[coId] = coDpt;
            }

            // GetTypeForDpt throws NotSupportedException for DPT 4 and for unlisted main numbers,
            // so such COs cannot be written.
            var sourceType = GetTypeForDpt(coDpt);
            string knxType;

            // check frist if string -> if yes - convert it
            if (sourceType != typeof (string) && value is string)
            {
                // Strings are parsed with XmlConvert, so they must use XML forms such as "true" or
                // "1" and plain digits. For example, "True" is lowercased to true, and "42" for an
                // Int16 DPT becomes Int32 42, which is narrowed below. For target types not listed
                // here, the string is left unchanged.
                var s = (string) value;

                if (sourceType == typeof (bool))
                    value = XmlConvert.ToBoolean(s.ToLower());
                else if (sourceType == typeof (Int32) || sourceType == typeof (Int16))
                    value = XmlConvert.ToInt32(s);
                else if (sourceType == typeof (UInt32) || sourceType == typeof (UInt16))
                    value = XmlConvert.ToUInt32(s);
                else if (sourceType == typeof (Single) || sourceType == typeof (Double))
                    value = XmlConvert.ToSingle(s); // ApEx passes it as Double
            }

            // A structured DPT value is tagged by its own type name, so DptControl becomes "Byte",
            // and it is then replaced by its raw KNX value.
            if (value is IIscKnxValue)
            {
                knxType = Helper.SystemType2TypeName(value.GetType());
                value = ((IIscKnxValue) value).GetKnxValue();
            }
            else
            {
                // decode received value if it is raw value
                value = Convert.ChangeType(value, sourceType, CultureInfo.InvariantCulture);
                // Convert.ChangeType throws OverflowException if the number does not fit; for
                // example, 300 for a DPT 6 CO fails. DPT 6 is signed, and the sbyte is
                // reinterpreted as a byte so that it travels as "Byte": -1 becomes 255, and
                // ParseOnValueReceivedRequest reverses this.
                if (coDpt.Main == 6)
                    value = (byte)(sbyte)value;
                // The tag follows the converted value: an Int16 DPT yields "Long", UInt16 yields
                // "Word", and a float yields "Float".
                knxType = Helper.SystemType2TypeName(value.GetType());
            }

            // Parameter 0 is the CO tagged "DWord", and parameter 1 is the converted value with
            // its tag.
            return new Request {
                Id = _msgIdManager.NextId(),
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(coId.GetType()), Value = coId
                    },
                    new Parameter
                    {
                        Type = knxType, Value = value
                    }
                }
            };
        }

        /// <summary>
        /// Asks the connector for the CO's data point type. The integer Result packs two 16-bit
        /// halves, which become the two DataPointType constructor arguments.
        /// </summary>
        public DataPointType GetCoDpt(uint coId)
        {
            ThrowIfUnsupportedCo(coId, "coId");
            // load requested value from hardware
            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(coId.GetType()), Value = coId
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            var coDpt = Convert.ToInt32(response.Result);

            // an of a CO of type "long" with value 0 shouldn't be available on the bus
            // it indicates an error
            if (coDpt == 0)
                throw new ArgumentException("CO not available", "coId");

            // Example: a Result of 589825 (0x00090001) gives 9 from the upper half and 1 from the
            // lower half.
            return new DataPointType((ushort)(coDpt >> 16), (ushort)(coDpt & 0xffff));
        }

        /// <summary>
        /// Result goes through Convert.ToBoolean, so a string reply must read "True" or "False",
        /// and a number counts as true when it is non-zero.
        /// </summary>
        public bool IsCoActive(uint coId)
        {
            ThrowIfUnsupportedCo(coId, "coId");

            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(coId.GetType()), Value = coId
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            var result = Convert.ToBoolean(response.Result);

            return result;
        }

        /// <summary>
        /// The index must be 1 to 100. If Result is not a string holding a parseable address, it is
        /// logged and null is returned instead of an exception.
        /// </summary>
        public IPAddress GetIpParameter(uint num)
        {
            if (num < MinSupportedIpParameterIndex || num > MaxSupportedIpParameterIndex)
            {
                throw new ArgumentOutOfRangeException("num", string.Format(
                    "The IP parameter index {0} is outside of the supported range {1}-{2}", num,
                    MinSupportedIpParameterIndex,
                    MaxSupportedIpParameterIndex));
            }

            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()), Value = num
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            
            IPAddress ret;
            if(!IPAddress.TryParse(response.Result as string, out ret))
            {
                const string info = "Unable to parse {0} to valid IPAddress.";
                Log.Error(String.Format(info, response.Result));
            }

            return ret;
        }

        /// <summary>
        /// The index must be 1 to 64. Convert.ToInt32 throws if the reply cannot be represented as
        /// an int.
        /// </summary>
        public int GetNumberParameter(uint num)
        {
            if (num < MinSupportedNumberParameterIndex || num > MaxSupportedNumberParameterIndex)
            {
                throw new ArgumentOutOfRangeException("num", string.Format(
                    "The number parameter index {0} is outside of the supported range {1}-{2}", num,
                    MinSupportedNumberParameterIndex,
                    MaxSupportedNumberParameterIndex));
            }

            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()), Value = num
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            var result = Convert.ToInt32(response.Result);
            return result;
        }

        /// <summary>
        /// The index must be 1 to 500. A Result that is not a string comes back as null.
        /// </summary>
        public string GetTextParameter(uint num)
        {
            if (num < MinSupportedTextParameterIndex || num > MaxSupportedTextParameterIndex)
            {
                throw new ArgumentOutOfRangeException("num", string.Format(
                    "The text parameter index {0} is outside of the supported range {1}-{2}", num,
                    MinSupportedTextParameterIndex,
                    MaxSupportedTextParameterIndex));
            }
            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(num.GetType()), Value = num
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            return response.Result as string;
        }

        /// <summary>
        /// Sends count tagged "Long" with no range check; the reply is awaited but ignored.
        /// </summary>
        public void SetRunLedCode(int count)
        {
            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(count.GetType()), Value = count
                    }
                }
            };
            _connection.SendAndReceive(request);
        }

        /// <summary>
        /// A request without parameters; the reply is awaited but ignored.
        /// </summary>
        public void TriggerTrafficLed()
        {
            var request = new Request {Id = _msgIdManager.NextId(), Method = MethodBase.GetCurrentMethod().Name};
            _connection.SendAndReceive(request);
        }

        /// <summary>
        ///   The DNS server entries on the device are set with this method. As minimum one the given one is set
        ///   as primary, other entries may stay unchanged of may be modified.
        /// </summary>
        /// <param name="ipAddress">IP-Address of the DNS server</param>
        public void SetDnsServer(IPAddress ipAddress)
        {
            if (ipAddress == null)
            {
                throw new ArgumentNullException("ipAddress");
            }

            // Only IPv4 passes this check; an IPv6 address throws before any request is built.
            if (ipAddress.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
            {
                throw new ArgumentException("The DNS server address can only be IPv4 (32-bit).", "ipAddress");
            }

            var request = new Request
            {
                Id = _msgIdManager.NextId(),
                Method = MethodBase.GetCurrentMethod().Name,
                ParameterList = new[]
                {
                    new Parameter
                    {
                        Type = Helper.SystemType2TypeName(ipAddress.GetType()), 
                        Value = ipAddress.ToString()
                    }
                }
            };
            var response = _connection.SendAndReceive(request);
            
            // A Result that cannot be converted to a boolean is logged and rethrown, and a false
            // result becomes InvalidOperationException.
            bool ret;
            try
            {
                ret = Convert.ToBoolean(response.Result);
            }
            catch (Exception)
            {
                 const string info = "Unable to parse {0} to valid Bool.";
                 Log.Error(String.Format(info, response.Result));
                 throw;
            }

            if(!ret)
            {
                throw new InvalidOperationException("Setting the DNS server failed for a reason that is unknown in this context. If the problem persists, contact the pelrivik GmbH for support.");
            }
        }

        /// <summary>
        ///   Signals if an SD card has been found.
        /// </summary>
        public bool IsSdCardPresent {
            get
            {
                return _sdCardInformationProvider.IsSdCardPresent;
            }
        }

        /// <summary>
        ///   Returns the absolute filepath (inluding trailing /) of the SD card. If none is present, an empty string is returned.
        /// </summary>
        public string SdCardPath
        {
            get
            {
                return _sdCardInformationProvider.GetSdCardPath();
            }
        }

        /// <summary>
        ///   Triggers a re-configuration of the UUSB interfaces. This is only supported and useful when an extra USB hardware extension is used on the programmable device. It is a no op when executed on a device that does not support USB extensions.
        /// </summary>
        /// <returns>
        ///   Returns true, when a reset has been preformed successfully.
        /// </returns>
        public bool ResetUsbConfiguration()
        {
            // On a Unix-like platform, according to Helper.IsRunningOnLinux, it writes 0 and then
            // 1 to the usb1 bConfigurationValue sysfs file, pausing in between.
            if (IsRunningOnPelrivikSmartConnect)
            {
                var path = "/sys/bus/usb/devices/usb1/bConfigurationValue";
                // A missing file means no USB hardware is present, so it returns false without
                // writing anything.
                if (!File.Exists(path))
                {
                    Log.Error("Reset USB configuration is called on the programmable device without any USB hardware!");
                    return false;
                }
                File.WriteAllText(path, "0");
                Thread.Sleep(1000); // 50 msec seems to work, 20 fails, 1000 msec chosen
                File.WriteAllText(path, "1");

                return true;
            }

            // On other platforms nothing is reset, and the result mirrors IsSerialPortPresent.
            Log.Info("USB reset configuration suppressed in debug mode! The return value indicates the setting in the debug configuration.");
            return IsSerialPortPresent;
        }

        /// <summary>
        ///   Returns the absolute filepath of the config root (e.g. '/mnt/flash/' or '/var/fun')
        /// </summary>
        public string ConfigRootPath {
            get
            {

                // A new provider is built on every access and given the shared id manager and
                // connection, so nothing is cached here.
                var userPartInfProv = new UserPartitionInfoProvider(_msgIdManager, _connection);
                return userPartInfProv.GetConfigRootPath();
            }
        }

        /// <summary>
        ///   Signals if a serial port has been found.
        /// </summary>
        public bool IsSerialPortPresent
        {
            get
            {
                return _serialInterfaceInfoProvider.IsSerialPortPresent;
            }
        }

        /// <summary>
        ///   Returns the name of the serial port. If none is found, an empty string is returned.
        /// </summary>
        public string SerialPortName
        {
            get
            {
                return _serialInterfaceInfoProvider.GetSerialPortName();
            }
        }

        /// <summary>
        ///   Signals if we are running x86 Linux
        /// </summary>
        /// <remarks>
        ///   Make sure not to use this information to check whether this is the real programmable device, use it only to check e.g. for file system paths. Consider using the IIscCallBackInfoProvider instead to differ between your target platform and the simulator.
        /// </remarks>
        public bool IsRunningOnPelrivikSmartConnect
        {
            get
            {
                return Helper.IsRunningOnLinux();
            }
        }

        /// <summary>
        /// Drives the app lifecycle from connector status messages; message types other than
        /// HelloAgain and GoodBye are ignored.
        /// </summary>
        private void OnStatusReceived(StatusMessage status)
        {
            if (status.MessageType == "HelloAgain")
            {
                // HelloAgain stops the Hello broadcast. The app is started only if the connector
                // reports Running; otherwise it stays loaded but idle.
                _helloTimer.Dispose();

                if (status.State == AppState.Running)
                {
                    try
                    {
                        // Init receives this host. If Init throws, Run is skipped and no ping
                        // timer is created, and the failure is only logged.
                        _app.Init(this);
                        try
                        {
                            _app.Run();
                            // Created only after Run returns normally; it sends Ping with the
                            // receive port and no state.
                            _pingTimer = new Timer(state =>
                            {
                                var message = new StatusMessage
                                {
                                    MessageType = "Ping",
                                    Port = _connection.ReceivePort
                                };
                                _connection.Send(message);
                            });
                            // The timer needs this Change to start ticking, because the
                            // constructor gives it no due time; the first ping follows after 30 s.
                            _pingTimer.Change(PingDelay, PingDelay);
                        }
                        catch (Exception e)
                        {
                            HandleAppException(e, string.Format("Run in OnStatusReceived({0})", status));
                        }
                    }
                    catch (Exception e)
                    {
                        HandleAppException(e, string.Format("Init in OnStatusReceived({0})", status));
                    }
                }
            }
            else if (status.MessageType == "GoodBye")
            {
                // A GoodBye from the connector stops the connection and then runs the same
                // shutdown sequence as an Exit request.
                _connection.Stop();
                Exit();
            }
        }

        /// <summary>
        /// Logs app exceptions with their context instead of rethrowing, so a failing app callback
        /// does not propagate out of the connection's event handlers.
        /// </summary>
        private static void HandleAppException(Exception exception, string context)
        {
            Log.ErrorFormat("AppException in {0}, Type: {1}, Message: {2}, ToString: {3}",
                context,
                exception.GetType().Name,
                exception.Message,
                exception);
        }

        /// <summary>
        /// Loads the assembly at filename and creates the type named after the file name without
        /// its extension plus ".IscApp", so Foo.dll must contain Foo.IscApp. The type needs a
        /// public parameterless constructor and must implement IIscApp, or the cast throws.
        /// </summary>
        public void Load(string filename)
        {
            Log.Debug(string.Format("Load DLL {0}", filename));
            var assembly = Assembly.LoadFrom(filename);

            var assemblyName = Path.GetFileNameWithoutExtension(filename) + ".IscApp";
            Log.Debug(string.Format("Load Assembly {0}", assemblyName));
            var type = assembly.GetType(assemblyName);
            if (type == null)
            {
                throw new FileLoadException("Could not find Type ({0}) in dll.", assemblyName);
            }
            var obj = Activator.CreateInstance(type);
            _app = (IIscApp) obj;
            // Sends the first Hello at once and then every 10 s, which starts the lifecycle
            // handshake.
            _helloTimer.Change(0, 10000);

            Log.Debug(string.Format("DLL load successfully"));
        }

        /// <summary>
        /// Handles requests pushed by the connector. Only OnValueReceived and Exit are acted on;
        /// any other method is dropped without a reply.
        /// </summary>
        private void OnRequestReceived(Request request)
        {
            if (request.Method == "OnValueReceived")
            {
                try
                {
                    // Any parse failure, such as an unknown type tag or a failing GetCoDpt, is
                    // logged and no Response is sent. App exceptions are caught inside
                    // OnValueReceived, so the acknowledgement below still goes out.
                    var r = ParseOnValueReceivedRequest(request);
                    OnValueReceived(r.Item1, r.Item2);
                    // The acknowledgement reuses the request's Id, which ties it to the request
                    // being answered.
                    var response = new Response
                    {
                        Id = request.Id
                    };
                    SendMessageToConnectorHost(response);
                }
                catch(Exception e)
                {
                    Log.ErrorFormat("exception in OnValueReceived handler: {0}", e);
                }
            }
            else if (request.Method == "Exit")
            {
                Exit();
            }
        }

        /// <summary>
        /// Turns an OnValueReceived request into the CO number and a typed value. Parameter 0 is
        /// the CO; parameter 1's Type tag picks the conversion, and for Byte, DWord and Long the
        /// CO's DPT main number refines it.
        /// </summary>
        protected Tuple<uint, object> ParseOnValueReceivedRequest(Request request)
        {
            if (request.Method != "OnValueReceived")
                throw new ArgumentException("Object \"request\" must be an OnValueReceived-Request");

            var coId = Convert.ToUInt32(request.ParameterList[0].Value);

            DataPointType coDpt;
            // Shares the DPT cache with writes. An uncached CO costs a GetCoDpt round trip, which
            // throws for COs outside 1-2048 or for a zero DPT reply.
            if (!_coDptMap.TryGetValue(coId, out coDpt))
            {
                coDpt = GetCoDpt(coId);
                _coDptMap[coId] = coDpt;
            }

            object value;
            if (request.ParameterList[1].Type == "Boolean")
            {
                // This is a direct unbox, so Value must already be a bool; a string such as "true"
                // would throw InvalidCastException.
                value = (bool) request.ParameterList[1].Value;
            }
            else if (request.ParameterList[1].Type == "String")
            {
                value = request.ParameterList[1].Value;
            }
            else if (request.ParameterList[1].Type == "Byte")
            {
                try
                {
                    // Convert.ToByte throws OverflowException for values outside 0-255; the
                    // exception is logged and rethrown below.
                    var rawValue = Convert.ToByte(request.ParameterList[1].Value);
                    // The DPT main number picks the structured type. For example, raw 0x03 with
                    // DPT 2 becomes a DptControl with both flags set, and raw 0xFF with DPT 6
                    // becomes sbyte -1; other DPTs keep the plain byte.
                    switch (coDpt.Main)
                    {
                        case 2:
                            value = KnxValueDecoder.ParseControl(rawValue);
                            break;
                        case 3:
                            value = KnxValueDecoder.ParseControlDimmingBlinds(rawValue);
                            break;
                        case 18:
                            value = KnxValueDecoder.ParseSceneControl(rawValue);
                            break;
                        case 26:
                            value = KnxValueDecoder.ParseSceneInfo(rawValue);
                            break;
                        case 6:
                            value = unchecked((sbyte) rawValue);
                            break;
                        default:
                            value = rawValue;
                            break;
                    }
                }
                catch (OverflowException)
                {
                    const string info = "unable to convert {0} to Byte, value out of Range ({1} -> {2} )";
                    var format = String.Format(info, request.ParameterList[1].Value, byte.MinValue, byte.MaxValue);
                    Log.Error(format);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "Float")
            {
                // The string "NaN" is accepted explicitly. Every other Float value is returned as
                // a double, even though writes send a Single.
                if (request.ParameterList[1].Value is string && ((string) request.ParameterList[1].Value) == "NaN")
                    value = Double.NaN;
                else
                    try
                    {
                        value = Convert.ToDouble(request.ParameterList[1].Value);
                    }
                    catch (OverflowException)
                    {
                        const string info = "unable to convert {0} to Single, value out of Range ({1} -> {2} )";
                        var format = String.Format(info, request.ParameterList[1].Value, float.MinValue, float.MaxValue);
                        Log.Error(format);
                        throw;
                    }
            }
            else if (request.ParameterList[1].Type == "Word")
            {
                try
                {
                    // Values outside 0-65535 throw OverflowException, which is logged and
                    // rethrown.
                    value = Convert.ToUInt16(request.ParameterList[1].Value);
                }
                catch (OverflowException)
                {
                    const string info = "unable to convert {0} to UInt16, value out of Range ({1} -> {2} )";
                    var format = String.Format(info, request.ParameterList[1].Value, ushort.MinValue, ushort.MaxValue);
                    Log.Error(format);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "DWord")
                try
                {
                    // DPT 232 values become DptColourRGB through ParseRgb; other DWord DPTs stay
                    // uint.
                    value = Convert.ToUInt32(request.ParameterList[1].Value);
                    if (coDpt.Main == 232) // DPT_Colour_RGB
                        value = KnxValueDecoder.ParseRgb((uint)value);
                }
                catch (OverflowException)
                {
                    const string info = "unable to convert {0} to UInt32, value out of Range ({1} -> {2} )";
                    var format = String.Format(info, request.ParameterList[1].Value, uint.MinValue, uint.MaxValue);
                    Log.Error(format);
                    throw;
                }
            else if (request.ParameterList[1].Type == "Long")
            {
                try
                {
                    // DPT 8 is 16-bit but travels as Long. Truncating to short reinterprets it, so
                    // 65535 becomes -1.
                    value = Convert.ToInt32(request.ParameterList[1].Value);
                    if (coDpt.Main == 8) // DPT_Value_2_Ucount
                        value = unchecked((short) (int) value);
                }
                catch (OverflowException)
                {
                    const string info = "unable to convert {0} to Int32, value out of Range ({1} -> {2} )";
                    var format = String.Format(info, request.ParameterList[1].Value, int.MinValue, int.MaxValue);
                    Log.Error(format);
                    throw;
                }
            }
            else if (request.ParameterList[1].Type == "DateTime")
            {
                // No format provider is given, so the string is parsed with the current culture's
                // rules.
                value = DateTime.Parse((String) request.ParameterList[1].Value);
            }
            else if (request.ParameterList[1].Type == "TimeOfDay")
            {
                value = ParseTimeOfDay((string) request.ParameterList[1].Value);
            }
            else
            {
                // An unrecognised tag raises a plain Exception, which OnRequestReceived logs.
                const string info = "unable to convert {0}, no convertion implemented";
                var format = String.Format(info, request.ParameterList[1].Type);
                Log.Error(format);
                throw new Exception(format);
            }
            return new Tuple<uint, object>(coId, value);
        }

        /// <summary>
        /// Accepts exactly ten characters: two-digit hour, ':', minutes, ':', seconds, a space and
        /// one weekday digit. For example, "12:30:05 3" gives 12, 30, 5 and weekday 3, provided 3
        /// is defined in the DayOfWeek enum. A wrong shape or an undefined weekday throws
        /// ArgumentException, and non-digit fields make byte.Parse throw.
        /// </summary>
        private static DptTimeOfDay ParseTimeOfDay(String formatted)
        {
            // There can be only one TimeOfDay value class at a time in .NET, a struct can't derive from a class
            // and a class cannot derive from a struct. Thus we have to fake around.
            if (formatted.Length != 10 || formatted[2] != ':' || formatted[5] != ':' || formatted[8] != ' ') {
                throw new ArgumentException("Does not look like a formatted TimeOfDay: " + formatted);
            }
            var weekDayValue = int.Parse(formatted.Substring(9,1));
            if (!Enum.IsDefined(typeof(IIscAppLoaderInterfaces.DayOfWeek), weekDayValue))
                throw new ArgumentException("That is not a KNX weekday: " + weekDayValue);
            return new DptTimeOfDay(byte.Parse(formatted.Substring(0,2)), byte.Parse(formatted.Substring(3,2)), byte.Parse(formatted.Substring(6,2)), (IIscAppLoaderInterfaces.DayOfWeek)weekDayValue);
        }

        /// <summary>
        /// Shuts down in a fixed order. First the app's Exit runs, with failures logged. Next a
        /// GoodBye status with state Exit is sent. Last, _appState becomes Exit under
        /// AppStateLocker, and PulseAll wakes the loader's Main so it can return. Because the state
        /// changes last, the process keeps running until GoodBye has been sent.
        /// </summary>
        private void Exit()
        {
            try
            {
                _app.Exit();
            }
            catch (Exception e)
            {
                HandleAppException(e, "Exit");
            }
            var message = new StatusMessage
            {
                MessageType = "GoodBye",
                Port = _connection.ReceivePort,
                State = AppState.Exit
            };
            SendMessageToConnectorHost(message);

            try
            {
                Monitor.Enter(AppStateLocker);
                _appState = AppState.Exit;
                Monitor.PulseAll(AppStateLocker);
            }
            finally
            {
                Monitor.Exit(AppStateLocker);
            }
        }

        /// <summary>
        /// Keeps app exceptions out of the receive path by logging them with the CO and value.
        /// </summary>
        private void OnValueReceived(uint coId, object value)
        {
            try
            {
                _app.OnValueReceived(coId, value);
            }
            catch (Exception e)
            {
                HandleAppException(e, string.Format("OnValueReceived(#{0}, val={1})", coId, value));
            }
        }

        private static bool IsValueInfinity(float value)
        {
            return float.IsPositiveInfinity(value) || float.IsNegativeInfinity(value);
        }

        /// <summary>
        /// Maps a DPT main number to the CLR type that writes are coerced to; DPT 4 and any
        /// unlisted number throw NotSupportedException.
        /// </summary>
        private static Type GetTypeForDpt(DataPointType coDpt)
        {
            switch (coDpt.Main)
            {
                case 1:
                    return typeof (Boolean);
                case 2:
                    return typeof(DptControl);
                case 3:
                    return typeof(DptControlDimmingBlinds);
                case 5:
                case 17:
                case 20:
                case 21:
                case 23:
                case 25:
                case 238:
                    return typeof (byte);
                case 18:
                    return typeof(DptSceneControl);
                case 26:
                    return typeof(DptSceneInfo);
                case 4:
                    throw new NotSupportedException(); // DPT 4 is characters (ASCII and ISO 8859-1) - must use string
                case 6:
                    return typeof (sbyte);
                case 7:
                case 22:
                case 217:
                case 234:
                case 237:
                    return typeof (UInt16);
                case 8:
                    return typeof (Int16);
                case 9:
                case 14:
                    return typeof (float);
                case 10:
                    return typeof (DptTimeOfDay);
                case 11:
                    return typeof (DateTime);
                case 12:
                case 15:
                case 27:
                case 30:
                    return typeof (UInt32);
                case 232:
                    return typeof (DptColourRGB);
                case 13:
                    return typeof (Int32);
                case 16:
                    return typeof (String);
                
                default:
                    throw new NotSupportedException();
            }
        }

        /// <summary>
        /// Disposes the connection first and then both timers; the ping timer exists only if the
        /// app has run.
        /// </summary>
        public void Dispose()
        {
            _connection.Dispose();
            _helloTimer.Dispose();
            _pingTimer?.Dispose();
        }
    }

    /// <summary>
    /// Bit-field decoders that turn raw KNX payloads into the structured DPT values; bits outside
    /// each layout are ignored.
    /// </summary>
    public static class KnxValueDecoder
    {
        public static DptColourRGB ParseRgb(uint rawValue)
        {  // xxxxxxxx.RRRRRRRR.GGGGGGGG.BBBBBBBB
            // Example: 0x00FF8000 gives red 255, green 128 and blue 0; the top byte is masked off.
            return new DptColourRGB(
                (byte) ((rawValue & 0x00FF0000) >> 16),
                (byte) ((rawValue & 0x0000FF00) >> 8),
                (byte) ((rawValue & 0x000000FF)));
        }

        public static DptControl ParseControl(byte rawValue)
        {     // layout: -,-,-,-,-,-,cn,st 
            // Bit 1 (0x02) is cn and bit 0 (0x01) is st. For example, 0x02 gives cn true and st
            // false, and higher bits are ignored.
            var cn = (rawValue & 0x02) == 0x02;
            var st = (rawValue & 0x01) == 0x01;

            return new DptControl(cn, st);
        }

        public static DptControlDimmingBlinds ParseControlDimmingBlinds(byte rawValue)
        {  // layout: -,-,-,-stepcode,step
            // For example, 0x0B gives increase true and step code 3.
            var increase = (rawValue & 0x08) == 0x08;
            var stepCode = (byte)(rawValue & 0x07);

            return new DptControlDimmingBlinds(increase, stepCode);
        }

        public static DptSceneInfo ParseSceneInfo(byte rawValue)
        {      // layout:  activated, Not Used (tba), Not Used (tba), scenenumer, scenenumer, scenenumer, scenenumer, scenenumer 
            // The low six bits give scene 0-63, and bit 6 (0x40) is the flag. For example, 0x45
            // gives true and scene 5; bit 7 is not read.
            var sceneNr = (byte)(rawValue & 0x3F);

            return new DptSceneInfo((rawValue & 0x40) == 0x40, sceneNr);
        }


        public static DptSceneControl ParseSceneControl(byte rawValue)
        {
            // layout: activate/sleep, Not Used (tba), Not Used (tba), scenenumer, scenenumer, scenenumer, scenenumer, scenenumer 
            var sceneNr = (byte)(rawValue & 0x3F);

            // Unlike ParseSceneInfo, the flag here is bit 7 (0x80). For example, 0x85 gives true
            // and scene 5, and bit 6 is ignored.
            return new DptSceneControl((rawValue & 0x80) > 0, sceneNr);
        }
    }
}
