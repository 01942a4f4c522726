/*
 * Exposes one TV through a single class that mostly delegates to separate controls for power,
 * program zapping, source, volume dimming and HbbTV. The volume, zap and source controls are also
 * kept in a list that serves as a fallback for the power state when the switch control cannot
 * answer. Relative volume steps go through RelativeSetValue, which turns a step on a muted speaker
 * into an unmute and drops steps beyond the 0 or 255 end.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using IIscAppLoaderInterfaces;
using SyraTix.Interfaces;
using TvHttpClient;
using log4net;

namespace SyraTix.Controls
{
    public class TvControl : ControlBase
    {
        private static readonly ILog Logger = LogManager.GetLogger("TvControl");
        private readonly IHbbtvControl _hbbTvControl;

        private readonly IProgramZapControl _programZapControl;
        private readonly ISourceControl _sourceControl;

        /// <summary>
        /// Holds the volume, zap and source controls in that order; only their CanGetState flags
        /// are read, in GetCurrentOnOffState.
        /// </summary>
        private readonly List<IState> _states;
        private readonly ISwitchOnOffControl _switchControl;
        private readonly IVolumeDimmingControl _volumeDimmingControl;
        private bool? _isMute;

        public TvControl(ITvHttpClient httpClient, ISwitchOnOffControl switchOnOffControl,
            IProgramZapControl programZapControl, ISourceControl sourceControl,
            IVolumeDimmingControl volumeDimmingControl, IHbbtvControl hbbTvControl)
            : base(httpClient)
        {
            _switchControl = switchOnOffControl;
            _programZapControl = programZapControl;
            _sourceControl = sourceControl;
            _volumeDimmingControl = volumeDimmingControl;
            _states = new List<IState>
            {
                _volumeDimmingControl,
                _programZapControl,
                _sourceControl
            };
            _hbbTvControl = hbbTvControl;
        }

        public bool SwitchOnOff(bool on)
        {
            return _switchControl.Switch(on);
        }

        /// <summary>
        /// Uses the switch control's answer when it succeeds. Otherwise the TV counts as on if any
        /// control in _states has CanGetState true, which gives TvResponse(true), and as off with
        /// TvOff(false) when none does.
        /// </summary>
        public ITvResponse GetCurrentOnOffState()
        {
            var tvResponse = _switchControl.GetState();
            if (tvResponse.IsSuccess())
            {
                return tvResponse;
            }

            bool tvOn = _states.Any(state => state.CanGetState);
            if (!tvOn)
            {
                return new TvOff(false);
            }
            return new TvResponse(tvOn);
        }

        /// <summary>
        /// Muting is the inverse of the dimmer state: Mute(true) switches the dimmer off and
        /// Mute(false) switches it on.
        /// </summary>
        public void Mute(bool on)
        {
            _volumeDimmingControl.SetDimmerState(!on);
        }

        public bool SpeakerState()
        {
            return _volumeDimmingControl.IsOn();
        }

        /// <summary>
        /// Exceptions from the dimming control are logged and swallowed, so RelativeSetValue and
        /// other callers never see a failed write.
        /// </summary>
        public void SetVolume(KnxVolume value)
        {
            try
            {
                _volumeDimmingControl.SetTargetValue(value);
            }
            catch (Exception ex)
            {
                Logger.Error($"Could not SetTargetValue at dimmingControl! Ex:{ex.Message}");
            }
        }

        public KnxVolume GetVolumeState()
        {
            return _volumeDimmingControl.GetVolume();
        }

        private enum Direction
        {
            Up,
            Down
        }

        /// <summary>
        /// A muted speaker (dimmer off) is only unmuted, without applying delta, except that a Down
        /// step is ignored when the last non-mute volume is 0. Otherwise the step is skipped at the
        /// bounds, for example a current value of 255 with Up or 0 with Down. Any other value is
        /// moved by delta through Increase or Decrease and written with SetVolume.
        /// </summary>
        private void RelativeSetValue(byte delta, Direction dir)
        {
            // handle unmuting
            if (!_volumeDimmingControl.IsOn())
            {
                if (_volumeDimmingControl.GetLastNonMuteVolume().Value == 0 && dir == Direction.Down)
                {
                    Logger.Info("Speaker is currently muted and last known non mute volume is " +
                                                 " zero percent, ignore command -5%");
                    return;
                }
                Logger.Info("Speaker is currently muted, unmute by in/decrease volume command");
                _volumeDimmingControl.SetDimmerState(true);
                return;
            }

            KnxVolume knxVolume = GetVolumeState();
            if ((knxVolume.Value == 255 && dir == Direction.Up)
                || knxVolume.Value == 0 && dir == Direction.Down)
            {
                Logger.Info("Ingore in/decrease volume command b/c the volume is already min/max volume");
                return;
            }
            KnxVolume newValue = dir == Direction.Up ? knxVolume.Increase(delta) : knxVolume.Decrease(delta);
            SetVolume(newValue);
        }

        public void IncreaseVolume(byte delta)
        {
            RelativeSetValue(delta, Direction.Up);
        }

        public void DecreaseVolume(byte delta)
        {
            RelativeSetValue(delta, Direction.Down);
        }

        public void SetRelativeVolume(DptControlDimmingBlinds dimmingControl)
        {
            _volumeDimmingControl.SetRelativeVolume(dimmingControl);
        }

        public bool ZapToProgram(UInt32 value)
        {
            return _programZapControl.ZapToProgram(value);
        }

        public bool Zapping(bool up)
        {
            return _programZapControl.Zapping(up);
        }

        public ITvResponse GetCurrentProgramNumber()
        {
            return _programZapControl.GetState();
        }

        public bool LastView()
        {
            return _programZapControl.LastView();
        }

        /// <summary>
        /// SourceInfoProvider.KnxSources.Off is handled here as a power-off request and is never
        /// forwarded to the source control.
        /// </summary>
        public void SetTvSource(byte value)
        {
            if (value == (byte)SourceInfoProvider.KnxSources.Off)
            {
                //value 0 means switch off this tv
                SwitchOnOff(false);
                return;
            }
            _sourceControl.SetTvSource(value);
        }

        public ITvResponse GetCurrentSource()
        {
            return _sourceControl.GetState();
        }

        /// <summary>
        /// Both HbbTV calls pass their argument straight to the HbbTV control without checks.
        /// </summary>
        public void StartApplication(string url)
        {
            _hbbTvControl.ShowLink(url);
        }

        public void ShowOsdText(string text)
        {
            _hbbTvControl.DisplayAllOsdText(text);
        }
    }
}
