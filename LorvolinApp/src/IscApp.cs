/*
 * Hosts the app for the loader. Init builds the settings provider and one MAC storage per TV; Run
 * wires error events and builds and starts a device for each configured TV; Exit stops those
 * devices. Incoming values go through a delegate that drops them until Run finishes, and after
 * that decodes each id into a TV and an AppCos and calls the matching device operation. Errors
 * raised elsewhere arrive as events and are kept per TV, with rules about which error may replace
 * another, and are written out as LastError and ErrorExistence values.
 */
using System;
using System.Diagnostics;
using Common;
using ErrorInformationHandler;
using HbbtvWebsiteProvider;
using IIscAppLoaderInterfaces;
using log4net;
using SyraTix;
using SyraTix.Controls;

namespace LorvolinApp
{
    public class IscApp: IIscApp
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        private readonly ErrorInformationProvider _errorInformationProvider = new ErrorInformationProvider();

        private IIscAppConnector _appConn;
        private ValueToKnxWriter _valueToKnxWriter;
        private TvStorage[] _tvStorage;
        private DeviceSettingProvider _deviceSettingProvider;
        private TvObjectsSelector _tvObjectsSelector;
        private HbbTvWebserverConfiguration _hbbTvWebserver;
        /// <summary>
        /// Swapped under lock from the Starting handler to the Running handler at the end of Run,
        /// so values that arrive before the devices exist are only logged.
        /// </summary>
        private Action<uint, object> _onValueReceivedHandler;

        public void Init(IIscAppConnector iscAppConn)
        {
            Logger.Info("Initializing LorvolinApp.");
            lock (this)
            {
                _onValueReceivedHandler = OnValueReceived_Starting;
            }
            _appConn = iscAppConn;

            _deviceSettingProvider = new DeviceSettingProvider(_appConn);
            // One storage per TV index, each tied to the file mac_<index> under the config root;
            // all are created before Run reads persisted MACs from them.
            _tvStorage = new TvStorage[TvNumber.Max()];
            for (uint i=0; i < _tvStorage.Length; ++i)
            {
                _tvStorage[i] = new TvStorage(_appConn.ConfigRootPath, i);
            }

            Logger.Info("Initializing done.");
        }

        public void Run()
        {
            Logger.Info("Starting LorvolinApp.");
            _valueToKnxWriter = new ValueToKnxWriter(_appConn.WriteValue);
            _hbbTvWebserver = new HbbTvWebserverConfiguration();
            _tvObjectsSelector = new TvObjectsSelector();
            // Subscribed before any connector starts, so errors raised while connecting reach
            // SetError and NoErrorState.
            ErrorPublisher.WriteErrorEventHandler += OnErrorEventRaised;

            foreach (var tv in TvNumber.All())
            {
                _deviceSettingProvider.LoadConfiguration(tv);
                // Unconfigured TVs get no device, so later values for them find none in the
                // selector and are dropped.
                if (!_deviceSettingProvider.IsTvConfigured(tv))
                {
                    Logger.Info(string.Format("{0} is not configured", tv));
                    continue;
                }

                // The persisted MAC is passed in so the connector starts with the last known
                // address. A new address is reported through OnMacChanged and saved by
                // OnNewMacDetected.
                var connector = new TvConnector(_deviceSettingProvider.GetConfiguredEndpoint(tv), _tvStorage[tv.Index].GetPersistedMacAddress(), false, tv);
                connector.OnMacChanged += OnNewMacDetected;
                _tvObjectsSelector.AddTvDevice(new TvDevice(_valueToKnxWriter, connector, _hbbTvWebserver));
                connector.StartConnectCyclically();
            }

            // Set last, after every configured device is in the selector; until this point values
            // go to OnValueReceived_Starting.
            lock (this)
            {
                _onValueReceivedHandler = OnValueReceived_Running;
            }
            Logger.Info("LorvolinApp running.");
        }

        public void Exit()
        {
            Logger.Info("Lorvolin App initiate exit!");
            foreach (TvNumber tv in TvNumber.All())
            {
                // Only TVs that received a device in Run are exited.
                if (_tvObjectsSelector.Exists(tv))
                {
                    _tvObjectsSelector.GetTvDevice(tv).Exit();
                }
            }
            Logger.Info("Lorvolin App exit!");
        }

        public object GetValue(uint coId)
        {
            // Always returns null; no value is served on read.
            return null;
        }

        void OnErrorEventRaised(object sender, EventArgs e)
        {
            // Events with any other argument type are ignored. A Non code clears the TV's error;
            // any other code goes through SetError's replacement rules.
            var errorArg = e as InfoEventArg;
            if (errorArg != null)
            {
                var errorCode = errorArg.ErrorCode;
                var tv = new TvNumber(errorArg.TvNumber);
                if (errorCode == ErrorCodes.Non)
                {
                    NoErrorState(tv);
                }
                else
                {
                    SetError(errorCode, tv);
                }

            }
        }

        void OnNewMacDetected(object sender, EventArgs args)
        {
            var tvConnection = sender as TvConnector;
	        var macDetectedEvent = args as TvConnector.NewMacDetectedEvent;
            Logger.Info(string.Format("Detected new MacAddress ({0}) for {1}, persist mac to file", macDetectedEvent.Mac, tvConnection.TvNumber));
            // Updates the connector's current MAC and then persists it, so the next Run starts the
            // connector with this address.
            tvConnection.CurrentMac = macDetectedEvent.Mac;
            _tvStorage[tvConnection.TvNumber].PersistTvMacAddress(macDetectedEvent.Mac);
        }

        public void OnValueReceived(uint coId, object value)
        {
            // Dispatches to OnValueReceived_Starting until Run completes, then to
            // OnValueReceived_Running.
            _onValueReceivedHandler.Invoke(coId, value);
        }
        
        public void OnValueReceived_Starting(uint coId, object value)
        {
            Logger.Info(string.Format("Drop request on {0} with {1}/{2} b/c app not running yet", "OnValueReceived", coId, value));
        }

        public void OnValueReceived_Running(uint coId, object value)
        {
            var sw = Stopwatch.StartNew();
            
            // For example, id 205 decodes to TV index 2 and AppCos value 5.
            var tvNumber = CoMapper.GetTvNumber(coId);
            var appCoId = CoMapper.GetAppCo(coId);
            var tvDevice = _tvObjectsSelector.GetTvDevice(tvNumber);
            // No device exists for an unconfigured TV, so its values are logged and dropped.
            if (tvDevice == null)
            {
                Logger.Warn(string.Format("{0} for {1} is null", "tvDevice", tvNumber));
                return;
            }
            
            try
            {
                switch (appCoId)
                {
                    case AppCos.OnOffControl:
                        {
                            // Convert.ToBoolean treats any nonzero number as true.
                            var switchToOnOff = Convert.ToBoolean(value);
                             
                            Logger.Info(string.Format("On/Off control {0} switch {1}", tvDevice.TvNumber, (switchToOnOff ? "on" : "off")));
                            if (!tvDevice.SwitchOnOff(switchToOnOff))
                            {
                                Logger.Warn(string.Format("Failed to switch {0} {1}", (switchToOnOff ? "on" : "off"), tvDevice.TvNumber));
                            }                            
                        }
                        break;

                    case AppCos.SpeakerOnOff:
                        {
                            var isSpeakerOn = Convert.ToBoolean(value);
                            Logger.Info(string.Format("Speaker On/Off control switch speaker {0}", (isSpeakerOn ? "on" : "off")));
                            // A true value means speaker on, so the device is unmuted; false mutes
                            // it.
                            tvDevice.Mute(!isSpeakerOn);
                        }
                        break;

                    case AppCos.MuteOnOff:
                        {
                            // The value is inverted twice: a true mute value gives isSpeakerOn
                            // false and then Mute(true), so mute follows the value directly.
                            var isSpeakerOn = !Convert.ToBoolean(value);
                            Logger.Info(string.Format("Speaker On/Off control via MuteControl switch speaker {0}", (isSpeakerOn ? "on" : "off")));
                            tvDevice.Mute(!isSpeakerOn);
                        }
                        break;

                    case AppCos.VolumeControl:
                        Logger.Info(string.Format("Abs volume control {0}", value));
                        var absVol = Convert.ToByte(value);
                        tvDevice.SetVolume(new KnxVolume(absVol));
                        break;

                    case AppCos.VolumeUpDown:
                        Logger.Info(string.Format("Volume up/down control {0}", value));
                        var voldimming = value as DptControlDimmingBlinds;
                        // The value is cast with as, so a value of any other type is passed on as
                        // null.
                        tvDevice.SetRelativeVolume(voldimming);
                        break;

                    case AppCos.VolumeUpDown5:
                        Logger.Info(string.Format("Abs up/down 5% control {0}", value));
                        if (Convert.ToBoolean(value))
                        {
                            tvDevice.IncreaseVolume(13);
                        }
                        else
                        {
                            tvDevice.DecreaseVolume(13);
                        }
                        break;

                    case AppCos.ProgramControl:
                        // Convert.ToUInt32 throws for a negative or oversized value, which lands
                        // in the catch below as ExecuteCmd.
                        var programZapValue = Convert.ToUInt32(value);
                        Logger.Info(string.Format("Zap to programnumber {0}", programZapValue));
                        // While the last error contains TvComm, the TV is treated as unreachable,
                        // so it is switched on first and the zap is deferred until it reconnects.
                        if (_errorInformationProvider.IsCommunicationError(tvNumber))
                        {
                            // start device
                            WakeTvUpAndRunAction(coId, programZapValue);
                        }
                        else
                        {
                            if (tvDevice.ZapToProgram(programZapValue))
                            {
                                if (isDebugEnabled)
                                {
                                    Logger.Debug(string.Format("Zap to programnumber {0} finished", programZapValue));
                                }
                            }
                            else
                            {
                                Logger.Error(string.Format("Zap to programnumber {0} failed", programZapValue));
                            }
                        }
                        break;

                    case AppCos.ProgramNextPrevious:
                        var isNext = Convert.ToBoolean(value);
                        Logger.Info(string.Format("Program {0}", (isNext ? "next" : "previous")));
                        tvDevice.Zapping(isNext);
                        break;

                    case AppCos.SourceControl:
                        var sourceNumber = Convert.ToByte(value);
                        Logger.Info(string.Format("SourceControl {0}", sourceNumber));
                        tvDevice.SetTvSource(sourceNumber);
                        break;

                    case AppCos.StartBrowser:
                        Logger.InfoFormat("Received value: {0} on CO:{1}", value, AppCos.StartBrowser.ToString());
                        // The value selects a link slot, and a slot past BrowserLinksCount raises
                        // LnkOutOfRng. A value outside 0–255 throws in Convert.ToByte and ends in
                        // the catch below.
                        StartApplication(Convert.ToByte(value), tvDevice);
                        break;

                    case AppCos.TextControl:
                        Logger.InfoFormat("Received value: {0} on CO:{1}", value, AppCos.TextControl.ToString());
                        ShowSelectedOSD(Convert.ToByte(value), tvDevice);
                        break;

                    case AppCos.Text:
                        Logger.InfoFormat("Received value: {0} on CO:{1}", value, AppCos.Text.ToString());
                        tvDevice.ShowOsdText(Convert.ToString(value));
                        break;

                    default:
                        Logger.Warn(string.Format("Recevied unmapped co {0}", appCoId));
                        break;
                }
            }
            catch (Exception ex1)
            {
                Logger.Error(string.Format("Could not execute command on {0} with value {1}! tvControl is {2} , original exeption: {3}",
                    appCoId,
                    value,
                    tvDevice == null ? "null" : "not null",
                    ex1.Message));
                // A communication error already reported is not overwritten by ExecuteCmd.
                if (_errorInformationProvider.IsCommunicationError(tvNumber))
                {
                    return;
                }
                // Any other failure, such as a conversion error or a device exception, is reported
                // as ExecuteCmd, subject to SetError's rules.
                SetError(ErrorCodes.ExecuteCmd, tvNumber);
            }
            finally
            {
                sw.Stop();

                // Only handling slower than 3000 ms is logged, whether or not it failed.
                if (sw.ElapsedMilliseconds > 3000)
                {
                    Logger.WarnFormat("Handling CO: {0} with value {1} took {2}ms", coId, value, sw.ElapsedMilliseconds);
                }
            }
        }

        private void ShowSelectedOSD(byte osdParameterNumber, TvDevice tvDevice)
        {
            string osdText = _deviceSettingProvider.GetOsdText(osdParameterNumber);
            if (osdText != null)
            {
                tvDevice.ShowOsdText(osdText);
            }
            else
            {
                // An unknown OSD slot is reported with TxtOutOfRng.
                SetError(ErrorCodes.TxtOutOfRng, tvDevice.TvNumber);
            }
        }

        private void StartApplication(UInt16 urlNumber, TvDevice tvDevice)
        {
            // GetUrl returns null for a slot past BrowserLinksCount, and may return an empty text
            // for a slot with no configured link, which is still passed to the device.
            string url = _deviceSettingProvider.GetUrl(urlNumber);
            if (url != null)
            {
                tvDevice.StartApplication(url);
            }
            else
            {
                SetError(ErrorCodes.LnkOutOfRng, tvDevice.TvNumber);
            }
        }

        private void WakeTvUpAndRunAction(UInt32 coId, UInt32 programZapValue)
        {
            Logger.Info(string.Format("WakingOnLan by zapping to the program {0}", programZapValue));
            var tvNumber = CoMapper.GetTvNumber(coId);
            var tvDevice = _tvObjectsSelector.GetTvDevice(tvNumber);

            // The action is registered before switching on, so the zap is queued for after
            // reconnect rather than sent to the unreachable TV now.
            tvDevice.SetAfterReconnectAction(() => StartAction(coId, programZapValue));
            tvDevice.SwitchOnOff(true);
        }

        private void StartAction(UInt32 coId, UInt32 value)
        {
            // Decodes the id again because it runs later from the device's reconnect action. Only
            // ProgramControl is handled; other ids are just logged.
            var appCoId = CoMapper.GetAppCo(coId);
            var tvNumber = CoMapper.GetTvNumber(coId);
            var tvDevice = _tvObjectsSelector.GetTvDevice(tvNumber);
            Logger.Info(string.Format("Start switch on CO={0} and zap to program {1}:", coId, value));

            if (tvDevice == null)
            {
                Logger.ErrorFormat("Zap to program with value {0} and CO Id {1} could not be performed. tvControl is null!", value, coId);
                return;
            }
            if (appCoId == AppCos.ProgramControl)
            {
                tvDevice.ZapToProgram(Convert.ToUInt32(value));
                Logger.InfoFormat("Zap to program is sent with value {0}!", value);
            }
            else
            {
                Logger.Info(string.Format("{0} not mapped for action after startup", appCoId));
            }
        }
       
        /// <summary>
        /// Checks run in this order: an IP configuration error blocks every new error, a current
        /// TvComm error lets only TvComm through, and otherwise the new error replaces the old one.
        /// </summary>
        private void SetError(ErrorCodes errorCode, TvNumber tvIndex)
        {
            // The error text is "code:name", for example "15:ExecuteCmd" for an enum value of
            // 15.
            var dptErrorString = string.Format("{0}:{1}", (byte)errorCode, errorCode);

            if (_errorInformationProvider.IsIpConfigError(tvIndex))
            {
                // dptErrorString always has the "code:name" form, so it never equals the bare
                // "Non" text. While an IP configuration error is current, every new error is
                // therefore ignored, and only NoErrorState clears it.
                if (dptErrorString != ErrorCodes.Non.ToString())
                {
                    return;
                }
            }

            // Built the same way as dptErrorString, so the two match when errorCode is TvComm and
            // its value fits in a byte.
            var lastErrorIsCommErr = string.Format("{0}:{1}", Convert.ToInt16(ErrorCodes.TvComm), ErrorCodes.TvComm.ToString());

            if (_errorInformationProvider.IsLastErrorTvCommError(tvIndex))
            {
                // While a communication error is current, only TvComm can replace it.
                if ((dptErrorString != ErrorCodes.Non.ToString()) && (dptErrorString != lastErrorIsCommErr))
                {
                    return;
                }
            }

            // The in-memory error is set before writing, so it stays current even if the writes
            // below throw and are only logged.
            _errorInformationProvider.SetCurrentError(dptErrorString, tvIndex);
            try
            {
                var coIdLastError = CoMapper.GetCoIdForTv(AppCos.LastError, tvIndex);
                var currentError = _errorInformationProvider.GetCurrentError(tvIndex);
                // The writer skips repeated values, so the same error raised again sends no new
                // LastError value.
                _valueToKnxWriter.WriteValueToKnx(coIdLastError, currentError);

                _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.ErrorExistence, tvIndex), true);

                Logger.Error(string.Format("{0}, {1}", currentError, tvIndex));
            }
            catch (Exception ex)
            {
                Logger.Warn(string.Format("Could not send error tel {0}", ex.Message));
            }
        }

        /// <summary>
        /// Clears any kept error, IP configuration and TvComm included, and writes only
        /// ErrorExistence false; LastError is not written here.
        /// </summary>
        private void NoErrorState(TvNumber tvIndex)
        {
            _errorInformationProvider.SetCurrentError(ErrorCodes.Non.ToString(), tvIndex);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.ErrorExistence, tvIndex), false);
        }
    }
}
