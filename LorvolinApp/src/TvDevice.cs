/*
 * Connects one TV's control objects to KNX communication objects. It forwards incoming commands to
 * a single TvControl, and while the connector reports a connection it polls on, volume, source and
 * program every 3 seconds, writing the results to KNX. Connector events start polling; on
 * disconnect, polling stops and fixed "off" values are written. Each successful source poll that
 * returns a digital broadcast source is remembered, so OSD text and HbbTV applications first
 * switch the TV to that source and then show their content after a 2-second delay.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using HbbtvWebsiteProvider;
using IIscAppLoaderInterfaces;
using log4net;
using SyraTix;
using SyraTix.Controls;
using SyraTix.Interfaces;
using TvHttpClient;
using Timer = System.Timers.Timer;

namespace LorvolinApp
{
    /// <summary>
    /// Each instance serves the TV identified by the connector's TvNumber, and every KNX object id
    /// it writes is derived from that number.
    /// </summary>
    public class TvDevice
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly ValueToKnxWriter _valueToKnxWriter;
        private readonly TvConnector _connector;
        private readonly HbbTvWebserverConfiguration _hbbTvWebserver;
        private TvHttpClientAsync _lorvolinTvHttpClient;
        /// <summary>
        /// Every public command method below delegates to this object; the constructor assembles it
        /// from the individual controls.
        /// </summary>
        private TvControl TvControl;
        private StatesReaderTimer _statesReaderTimer;
        private StatesReader _statesReader;
        /// <summary>
        /// Runs at most once, on the next StartPolling that finds the connector connected, and is
        /// then cleared.
        /// </summary>
        private Action _actionAfterPowerOn;
        private WakeOnLanSender _wolSender;

        public TvNumber TvNumber { get; }

        /// <summary>
        /// Wraps the enum in a class because lock needs a reference object; the instance stays the
        /// same while Source changes, so the poll function and SendHbbTvSource lock on the same
        /// object.
        /// </summary>
        private class DigitalTvSource
        {
            public SourceInfoProvider.KnxSources Source;

            /// <summary>
            /// True only for the five listed broadcast sources; TvMode and every other source
            /// return false.
            /// </summary>
            public static bool IsDigitalTvSource(SourceInfoProvider.KnxSources source)
            {
                switch (source)
                {
                    case SourceInfoProvider.KnxSources.DVBT:
                    case SourceInfoProvider.KnxSources.DVBS:
                    case SourceInfoProvider.KnxSources.Freesat:
                    case SourceInfoProvider.KnxSources.DVBC:
                    case SourceInfoProvider.KnxSources.SAT_IP:
                        return true;
                    default:
                        return false;
                }
            }
        }

        /// <summary>
        /// Starts at TvMode until a polled source turns out to be digital, so
        /// SendHbbTvSource can switch to that source even before any digital source was seen.
        /// </summary>
        private DigitalTvSource _lastDigitalTvSource = new DigitalTvSource{Source = SourceInfoProvider.KnxSources.TvMode};

        /// <summary>
        /// All controls share one connector and one HTTP client, so Exit cancels the active
        /// operations of all of them through that single client.
        /// </summary>
        public TvDevice(ValueToKnxWriter valueToKnxWriter, TvConnector connector, HbbTvWebserverConfiguration hbbTvWebserver)
        {
            TvNumber = connector.TvNumber;
            _valueToKnxWriter = valueToKnxWriter;
            _connector = connector;
            _lorvolinTvHttpClient = new TvHttpClientAsync();
            _hbbTvWebserver = hbbTvWebserver;

            var muteControl = new MuteControl(_connector, _lorvolinTvHttpClient);
            var dimmingcontrol = new VolumeDimmingControl(
                volumeAbsoluteControl: new VolumeAbsoluteControl(_connector, _lorvolinTvHttpClient),
                muteControl: muteControl,
                tvIndex: TvNumber);
            _wolSender = new WakeOnLanSender();
            TvControl = new TvControl(
                httpClient: _lorvolinTvHttpClient,
                switchOnOffControl: new SwitchOnOffControl(_connector, _lorvolinTvHttpClient, _wolSender),
                programZapControl: new ProgramZapControl(_connector, _lorvolinTvHttpClient),
                sourceControl: new SourceControl(_connector, _lorvolinTvHttpClient),
                volumeDimmingControl: dimmingcontrol,
                hbbTvControl: new HbbTvControl(_connector, _hbbTvWebserver, _lorvolinTvHttpClient)
                );

            // Ids are computed once and captured by the event handlers below.
            var volumeCo = CoMapper.GetCoIdForTv(AppCos.VolumeState, TvNumber);

            var speakerOnOffCo = CoMapper.GetCoIdForTv(AppCos.SpeakerState, TvNumber);
            var muteOnOffCo = CoMapper.GetCoIdForTv(AppCos.MuteState, TvNumber);

            // The volume reported by the dimming control is converted from the TV's scale to the
            // KNX scale before it is written.
            dimmingcontrol.VolumeChanged += new EventHandler((sender, args) =>
            {
                var value = ((VolumeDimmingControl.VolumeChangedArgs)args).Volume;
                var knxvolume = new KnxVolume(new TvVolume(value));
                valueToKnxWriter.WriteValueToKnx(volumeCo, knxvolume.Value);
            });

            // Speaker and mute are always written as opposites: isOn true gives speaker true and
            // mute false.
            dimmingcontrol.OnOffChanged += new EventHandler((sender, args) =>
            {
                var isOn = ((VolumeDimmingControl.OnOffChangedArgs)args).IsOn;
                valueToKnxWriter.WriteValueToKnx(speakerOnOffCo, isOn);
                valueToKnxWriter.WriteValueToKnx(muteOnOffCo, !isOn);
            });

            // Only this event starts or stops polling, so polling follows the connector's
            // connection state.
            _connector.ConnectionStateChange += new EventHandler((sender, args) =>
            {
                var connector = sender as TvConnector;
                var connectionChangedEvent = args as TvConnector.ConnectionStateChangeEvent;

                if (connectionChangedEvent.IsConnected)
                {
                    Logger.Info($"Received Connected-Event for {connector.TvNumber}, start polling");
                    StartPolling();
                }
                else
                {
                    Logger.Info("Received Disconnected-Event, stop polling");
                    StopPolling();
                }
            });

            // Keys are the per-TV object ids cast back to AppCos; StatesReader receives one read
            // function per state object.
            var readFunctions =
                new Dictionary<AppCos, Func<ITvResponse>>
                {
                    { (AppCos) CoMapper.GetCoIdForTv(AppCos.VolumeState, TvNumber), () =>
                    {
                        // If the device reports off, speaker and mute are written here directly,
                        // with the same values WriteDefaultOffValues uses, and the function
                        // returns null.
                        bool isOff;
                        dimmingcontrol.UpdateDeviceStatus(out isOff);
                        if (isOff)
                        {
                            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.SpeakerState, TvNumber), false);
                            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.MuteState, TvNumber), true);
                        }

                        return null;
                    } },
                    { (AppCos) CoMapper.GetCoIdForTv(AppCos.SourceState, TvNumber), () => {
                        var r = TvControl.GetCurrentSource();
                        // A failed read leaves the remembered source unchanged but is still
                        // returned.
                        if (r.IsSuccess() == true)
                        {
                            var value = (byte)r.GetResult();

                            // Non-digital sources leave the previous digital source in place, so
                            // switching to an external input does not lose it.
                            lock (_lastDigitalTvSource)
                            {
                                if (DigitalTvSource.IsDigitalTvSource((SourceInfoProvider.KnxSources) value))
                                {
                                    _lastDigitalTvSource.Source = (SourceInfoProvider.KnxSources) value;
                                }
                            }
                            
                        }
                        return r;
                    } },
                    { (AppCos) CoMapper.GetCoIdForTv(AppCos.ProgramState, TvNumber), () => TvControl.GetCurrentProgramNumber() },
                    { (AppCos) CoMapper.GetCoIdForTv(AppCos.OnOffState, TvNumber), () => TvControl.GetCurrentOnOffState() } };
            // StatesReader writes the results of these functions to KNX each time ReadStates is
            // called.
            _statesReader = new StatesReader(valueToKnxWriter, readFunctions, TvNumber);

            // Sets the poll period that StartPolling uses: one read pass every 3 seconds.
            _statesReaderTimer = new StatesReaderTimer(TimeSpan.FromSeconds(3));
        }

        /// <summary>
        /// The action runs once, the next time a connected event starts polling.
        /// </summary>
        public void SetAfterReconnectAction(Action action)
        {
            _actionAfterPowerOn = action;
        }

        private void StartPolling()
        {
            // Skips everything if the connector is no longer connected when the event is handled.
            if (!_connector.IsConnected)
                return;

            if (_actionAfterPowerOn != null)
            {
                _actionAfterPowerOn();
                Logger.Info("actionAfterPowerOn is invoked!");
            }
            // Cleared even when already null, so one SetAfterReconnectAction call causes at most
            // one run.
            _actionAfterPowerOn = null;

            try
            {
                // A failure to start is only logged; polling stays off until the next connected
                // event.
                _statesReaderTimer.ReadCyclically(_statesReader.ReadStates);
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat($"Could not StartStatesReader! {ex.Message}");
            }
        }

        private void StopPolling()
        {
            // Stops polling before the defaults are written, so a poll pass started afterwards
            // cannot overwrite them.
            _statesReaderTimer.Stop();
            Logger.Info("Polling stoped, write default values");
            WriteDefaultOffValues();
        }

        /// <summary>
        /// Writes off, speaker off, mute on, volume 0, program 0 and source 0, using byte for
        /// volume and source and uint for program.
        /// </summary>
        private void WriteDefaultOffValues()
        {
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.OnOffState, TvNumber), false);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.SpeakerState, TvNumber), false);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.MuteState, TvNumber), true);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.VolumeState, TvNumber), (byte)0);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.ProgramState, TvNumber), 0u);
            _valueToKnxWriter.WriteValueToKnx(CoMapper.GetCoIdForTv(AppCos.SourceState, TvNumber), (byte)0);
        }

        public bool IsConnected => _connector.IsConnected;

        public bool SwitchOnOff(bool switchValue)
        {
            return TvControl.SwitchOnOff(switchValue);
        }

        public void Mute(bool b)
        {
            TvControl.Mute(b);
        }

        public void SetVolume(KnxVolume rawKnxValue)
        {
            TvControl.SetVolume(rawKnxValue);
        }

        public void SetRelativeVolume(DptControlDimmingBlinds dimmingControl)
        {
            TvControl.SetRelativeVolume(dimmingControl);
        }

        public void IncreaseVolume(byte i)
        {
            TvControl.IncreaseVolume(i);
        }

        public void DecreaseVolume(byte i)
        {
            TvControl.DecreaseVolume(i);
        }

        public bool ZapToProgram(uint programNumber)
        {
            return TvControl.ZapToProgram(programNumber);
        }

        public void Zapping(bool up)
        {
            TvControl.Zapping(up);
        }

        public void SetTvSource(byte b)
        {
            TvControl.SetTvSource(b);
        }

        /// <summary>
        /// Reads the source under the lock but sends it outside the lock, so a poll is not held up
        /// while the HTTP call runs. Before any digital source has been seen, this sends TvMode.
        /// </summary>
        public void SendHbbTvSource()
        {
            byte source;

            lock (_lastDigitalTvSource)
            {
                source = (byte) _lastDigitalTvSource.Source;
            }

            TvControl.SetTvSource(source);

        }

        /// <summary>
        /// The source switch is sent first; the text itself follows 2 seconds later.
        /// </summary>
        public void ShowOsdText(string osdText)
        {
            SendHbbTvSource();
            DelayDisplaying(TvControl.ShowOsdText, osdText);
        }

        /// <summary>
        /// Same order as ShowOsdText: switch to the remembered digital source, then start the URL
        /// after the delay.
        /// </summary>
        public void StartApplication(string url)
        {
            SendHbbTvSource();
            DelayDisplaying(TvControl.StartApplication, url);
        }

        public void LastView()
        {
            TvControl.LastView();
        }

        // workaround: delay showing of HbbTv or OSD text. Therefore tv-software seems to be more stable.
        private static void DelayDisplaying(Action<string> action, string paramToDisplay)
        {
            // A new one-shot timer is created for each call; AutoReset false makes Elapsed fire
            // only once, 2000 ms after Start.
            var t = new Timer(2000);
            t.Elapsed += (sender, args) =>
            {
                try
                {
                    action(paramToDisplay);
                }
                catch (Exception e)
                {
                    // The exception is logged before it is rethrown on the timer's callback
                    // thread.
                    Logger.Fatal("SBO: " + e);
                    throw;
                }
            };
            t.AutoReset = false;
            t.Start();
        }

        public void Exit()
        {
            Logger.Info($"Exit for {TvNumber} called");
            // Active HTTP operations are cancelled first, then polling, the connector and the
            // wake-on-LAN sender are stopped.
            _lorvolinTvHttpClient.CancelActiveOperations();
            _statesReaderTimer.Stop();
            _connector.Stop();
            _wolSender.Stop();
        }
    }
}
