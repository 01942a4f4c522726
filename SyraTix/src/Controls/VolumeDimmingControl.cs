/*
 * Presents the TV volume to KNX as a dimmer: a KnxDimmer holds the level, KNX commands move it,
 * and its callbacks push the visible level to the TV and report status back. UpdateDeviceStatus
 * polls the mute and volume controls, then creates the dimmer or overwrites its physical value
 * with the reading, but leaves it alone while it is dimming. DimmerSetVisibleBrightness turns the
 * dimmer's on/off state into mute commands and any non-zero level into an absolute volume.
 * DimmerUpdateKnxStatus and OnInfoOnOffChanged raise VolumeChanged and OnOffChanged. Until a
 * dimmer exists, the KNX setters only log and return, and dimmer access is mostly serialised by
 * locking on the instance.
 */
using System;
using IIscAppLoaderInterfaces;
using log4net;
using SyraTix.Interfaces;

namespace SyraTix.Controls
{
    public partial class VolumeDimmingControl : IVolumeDimmingControl, IState, IDisposable
    {
        #region logger
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        #endregion

        #region fields
        /// <summary>
        /// Used only in log text and as the TV identifier passed with TvComm errors.
        /// </summary>
        private readonly UInt32 _tvIndex;
        private readonly IVolumeAbsoluteControl _volumeAbsoluteControl;
        private readonly IMuteControl _muteControl;
        private KnxDimmer _knxDimmer;
        /// <summary>
        /// Null means unknown. DimmerSetVisibleBrightness sends a mute command only when the
        /// dimmer's on state differs from this or it is unknown.
        /// </summary>
        private bool? _isSpeakerOn;
        #endregion

        #region constructo, destructor
        public VolumeDimmingControl(IVolumeAbsoluteControl volumeAbsoluteControl, IMuteControl muteControl, uint tvIndex) 
        {
            _tvIndex = tvIndex;
            _volumeAbsoluteControl = volumeAbsoluteControl;
            _muteControl = muteControl;
        }
        #endregion

        #region EventHandling
        public class VolumeChangedArgs : EventArgs
        {
            private KnxVolume _volume;
            public KnxVolume Volume
            {
                get { return _volume; }
                set { _volume = value; }
            }
            public VolumeChangedArgs() { }
        }
        /// <summary>
        /// Initialised with an empty delegate, so raising the event needs no null check even with
        /// no subscribers.
        /// </summary>
        public event EventHandler VolumeChanged = delegate { };

        public class OnOffChangedArgs : EventArgs
        {
            public bool IsOn { get; set; }
            public OnOffChangedArgs() { }
        }
        public event EventHandler OnOffChanged = delegate { };
        #endregion

        #region public methods

        /// <summary>
        /// Updated by SetTargetValue and by successful volume reads, but not by mute reads, so it
        /// keeps the level from before muting.
        /// </summary>
        private KnxVolume _lastNonMuteVolume = new KnxVolume(0);
        public KnxVolume GetLastNonMuteVolume()
        {
            lock (this)
            {
                return _lastNonMuteVolume;
            }
        }

        #region Dimmer
        private void CreateDimmer(KnxVolume initialValue)
        {
            try
            {
                // The three callbacks tie the dimmer to this class: on/off changes, KNX status
                // updates and the visible level pushed to the TV.
                _knxDimmer = new KnxDimmer(OnInfoOnOffChanged, DimmerUpdateKnxStatus, DimmerSetVisibleBrightness, 1, 255, false);
                _knxDimmer.TurnOnDimBehaviour = KnxDimmer.OnDimBehaviour.LastKnownBrightness;
                _knxDimmer.DimmingStep = 10;
                _knxDimmer.DimmingSpeed = TimeSpan.FromMilliseconds(400);
                // Enable starts the dimmer at the polled level, for example 0 when the TV reported
                // mute.
                _knxDimmer.Enable(initialValue.Value);
            }
            catch (Exception ex)
            {
                // On failure, any partly built dimmer is disposed and the field left null, so
                // setters keep ignoring commands and the next UpdateDeviceStatus tries again.
                Logger.Error(String.Format("Could not init dimmer, ex:{0} ", ex.Message));
                if (_knxDimmer != null)
                {
                    _knxDimmer.Dispose();
                }
                _knxDimmer = null;
            }
        }

        private bool IsDimming() {
            if (_knxDimmer == null) return false;
            return _knxDimmer.IsDimming;
        }
        #endregion
        #region IDisposable Members
        /// <summary>
        /// The field is nulled after disposal, so a second call does nothing; this method takes no
        /// lock.
        /// </summary>
        public void Dispose() {
            if (_knxDimmer != null) {
                _knxDimmer.Dispose();
                _knxDimmer = null;
            }
        }
        #endregion

        /// <summary>
        /// called by knx
        /// </summary>
        /// <param name="dimmingControl"></param>
        public void SetRelativeVolume(DptControlDimmingBlinds dimmingControl)
        {
            if (_knxDimmer == null)
            {
                Logger.Warn(String.Format("Ignore command {0} b/c no dimmer available", dimmingControl));
                return;
            }
            // Converts the KNX control bit and step code into the dimmer's own relative command
            // type before taking the lock.
            var cmd = new KnxDimmer.KnxRelDimCtrl(dimmingControl.C, (KnxDimmer.KnxRelDimCtrl.StepCodeValues)dimmingControl.StepCode);
            try
            {
                //Stop/Dim-Cmd kommt oft nach einem on/off-cmd (0/1)
                //ansonsten würde der dimmer mit dem alten value weitermachen
                lock (this)
                {
                    Logger.Info(String.Format("call set relative brightness at dimmer {0} value: {1}", _tvIndex, cmd));
                    // Exceptions from the dimmer are logged and swallowed, so KNX gets no error
                    // back.
                    _knxDimmer.RelativeKnxDimCommand(cmd);
                }
            }
            catch (Exception ex)
            {
                Logger.Error(String.Format("Could not SetRelativeVolume! ex: {0}", ex.Message));
            }
        }

        /// <summary>
        /// called by knx
        /// </summary>
        /// <param name="value"></param>
        public void SetTargetValue(KnxVolume value)
        {
            if (_knxDimmer == null)
            {
                Logger.Warn(String.Format("Ignore command {0}({1}) b/c no dimmer available", "SetTargetValue", value));
                return;
            }
            lock (this)
            {
                // Stored before forwarding, so GetLastNonMuteVolume returns the requested level
                // even while the dimmer is still moving toward it.
                _lastNonMuteVolume = value;
                _knxDimmer.SetTargetValue(value.Value);
            }
        }

        /// <summary>
        /// called by knx
        /// </summary>
        /// <param name="on"></param>
        public void SetDimmerState(bool on)
        {
            if (_knxDimmer == null)
            {
                Logger.Warn(String.Format("Ignore command {0}({1}) b/c no dimmer available", "SetDimmerState", on));
                return;
            }

            lock (this)
            {
                //OnInfoOnOffChanged is called
                _knxDimmer.On = on;
            }
        }

        private void DimmerSetVisibleBrightness(KnxDimmer.ActualDimmingValue dimValue)
        {
            try
            {
                // Example: with _isSpeakerOn null, a dimmer report of IsOn=true and level 120
                // sends Mute(false) and then SetVolumeAbsolute with 120. A later IsOn=false at
                // level 0 sends Mute(true) and no volume.
                if (!_isSpeakerOn.HasValue || _isSpeakerOn.Value != dimValue.IsOn)
                {
                    Logger.Info("On/off changed send mute-control");
                    _muteControl.Mute(!dimValue.IsOn);
                }
                // Updated before the volume call, so a failing volume call still leaves the new on
                // state recorded.
                _isSpeakerOn = dimValue.IsOn;
                
                if (dimValue.PhysicalValue != 0)//volume 0 should be mute but we have already mute command
                {
                    var setVol = new TvVolume(new KnxVolume(dimValue.PhysicalValue));
                    Logger.Info(String.Format("SetVolume to {0}", setVol));
                    _volumeAbsoluteControl.SetVolumeAbsolute(setVol);
                }
            }
            catch (Exception e)
            {
                Logger.Error("DimmerSetVisibleBrightness ex: " + e);
                // Any failure from the mute or volume control raises TvComm for this TV instead of
                // propagating into the dimmer.
                ErrorInformationHandler.ErrorPublisher.Raise(this,
                    ErrorInformationHandler.ErrorCodes.TvComm, _tvIndex);
            }
        }

        private void DimmerUpdateKnxStatus(byte brightness)
        {            
            // Subscribers receive plain EventArgs and must cast to VolumeChangedArgs to read the
            // volume.
            var infoArgs = new VolumeChangedArgs() { Volume = new KnxVolume(brightness) };
            VolumeChanged(this, infoArgs);
        }
        
        private void OnInfoOnOffChanged(bool isOn)
        {            
            OnOffChanged(this, new OnOffChangedArgs() { IsOn = isOn });
        }
        
        #endregion

        #region IState-Members
        public bool CanGetState { get; set; }

        /// <summary>
        /// The dimmer's current volume; the TV itself is read by UpdateDeviceStatus.
        /// </summary>
        public ITvResponse GetState()
        {
            // Always a success response and never touches CanGetState; only UpdateDeviceStatus
            // changes that flag.
            return new TvResponse(GetVolume());
        }
        #endregion

        #region msg handler methods

        public KnxVolume GetVolume()
        {
            lock (this)
            {
                // 0 while no dimmer exists.
                return new KnxVolume(_knxDimmer == null ? (byte)0 : _knxDimmer.PhysicalDimmingValue);
            }
        }
        #endregion 

        #region private methods

        private void CreateOrUpdateDimmer(KnxVolume knxVol) {
            if (_knxDimmer == null) {
                CreateDimmer(knxVol);
            } else {
                _knxDimmer.SetPhysicalDimmingValue(knxVol.Value);
            }
        }

        /// <summary>
        /// Decision order: a dimming dimmer skips polling and returns false. A mute reply of true
        /// sets the dimmer to 0 and returns false. Otherwise a successful volume read sets the
        /// dimmer to that level. If both reads report TvOff or CommunicationProblem, the dimmer
        /// goes to 0. In the non-muted branches the out value is the inverse of the volume
        /// control's CanGetState.
        /// </summary>
        public void UpdateDeviceStatus(out bool sendDefaultValuesToKnx) {
            lock (this) {
                sendDefaultValuesToKnx = true;
                if (IsDimming()) {
                    //don't overwrite dimmer-target-value
                    sendDefaultValuesToKnx = false;
                } else {
                    var stateMute = _muteControl.GetState();
                    // Mute is checked first, and while it reports true the volume control is not
                    // polled at all.
                    if (stateMute.IsSuccess() && (bool)stateMute.GetResult()) {
                        _isSpeakerOn = false;
                        CreateOrUpdateDimmer(new KnxVolume(0));
                        CanGetState = true;
                    } else {
                        var stateVol = _volumeAbsoluteControl.GetState();
                        if (stateVol.IsSuccess()) {
                            _lastNonMuteVolume = new KnxVolume((TvVolume)stateVol.GetResult());
                            _isSpeakerOn = true;
                            CreateOrUpdateDimmer(_lastNonMuteVolume);
                        } else {
                            // Only when both reads report the TV off or unreachable is the dimmer
                            // forced to 0; an invalid reply leaves the dimmer as it was.
                            if ((stateMute is TvOff || stateMute is CommunicationProblem) &&
                                    (stateVol is TvOff || stateVol is CommunicationProblem)) {
                                CreateOrUpdateDimmer(new KnxVolume(0));
                                _isSpeakerOn = null; //undefined
                            } else {
                                _isSpeakerOn = null; //undefined
                            }
                        }
                        // Mirrors the volume control's flag, not the mute control's.
                        CanGetState = _volumeAbsoluteControl.CanGetState;
                    }
                    sendDefaultValuesToKnx = !CanGetState;
                }
            }
        }

        public bool IsOn() {
            // False without a dimmer; the null check runs outside the lock.
            if (_knxDimmer == null) {
                return false;
            }
            lock (this) {
                return _knxDimmer.On;
            }
        }
        #endregion

    }
}
