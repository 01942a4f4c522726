/*
 * Models a KNX dimming actuator: absolute targets, relative KNX dim commands and on/off requests
 * set a target level, and a System.Threading.Timer moves the physical level toward it by
 * DimmingStep every DimmingSpeed. Changes to the physical level are followed by ReportState, which
 * calls the three constructor callbacks when the on/off state, the actual level or the KNX dim
 * value differs from what was last reported. The KNX dim value is held back while dimming and goes
 * out once StopDimming clears the dimming flag. The volatile fields are shared between callers and
 * the timer thread.
 */
using System;
using System.Threading;

namespace SyraTix
{
    public class KnxDimmer : IDisposable
    {
        #region Callbacks

        private readonly Action<bool> _reportInfoOnOff;
        private readonly Action<byte> _reportKnxDimValue;
        private readonly Action<ActualDimmingValue> _reportActualDimmingValue;

        #endregion

        #region Config

        private readonly byte _minValue;
        private readonly byte _maxValue;
        private readonly bool _canTurnOffByDimmingControl;

        #endregion

        #region Types (KNX Command / actual timing result)

        /// <summary>
        /// Wraps the one-byte KNX relative dimming control: bit 3 is the direction and bits 0 to 2
        /// are the step code. For example, raw 0x0B (1011) means DimUp is true and step code 3,
        /// which is a step of 64.
        /// </summary>
        public class KnxRelDimCtrl
        {
            public KnxRelDimCtrl(byte knxRawData)
            {
                KnxRawData = knxRawData;
            }

            public KnxRelDimCtrl(bool dimUp, StepCodeValues stepCode)
            {
                DimUp = dimUp;
                StepCode = stepCode;
            }

            public KnxRelDimCtrl()
            {
                KnxRawData = 0;
            }

            public byte KnxRawData { get; set; }

            public bool DimUp
            {
                get { return (KnxRawData & 0b1000) != 0; }
                set
                {
                    // Keeps only the step-code bits and then sets bit 3 again when dimming up, so
                    // the step code survives a change of direction.
                    KnxRawData = (byte)(KnxRawData & 0b111);
                    if (value)
                    {
                        KnxRawData |= 0b1000;
                    }
                }
            }

            public byte RawStepCodeValue
            {
                get { return (byte)(KnxRawData & 0b111); }
                set
                {
                    // Keeps the direction bit and masks the new value to three bits, so values
                    // above 7 cannot leak into bit 3.
                    KnxRawData = (byte)((KnxRawData & 0b1000) | (value & 0b111));
                }
            }

            public StepCodeValues StepCode
            {
                get { return (StepCodeValues)RawStepCodeValue; }
                set { RawStepCodeValue = (byte)value; }
            }

            /// <summary>
            /// Gets the step size from the enum member name: "StepCode64" lowercased loses its
            /// eight-character "stepcode" prefix, leaving "64". Stop and undefined codes give 0.
            /// </summary>
            public byte StepDx
            {
                get
                {
                    string stepCodeNameLo = Enum.GetName(typeof(StepCodeValues), StepCode);
                    if (string.IsNullOrEmpty(stepCodeNameLo))
                    {
                        return 0;
                    }

                    stepCodeNameLo = stepCodeNameLo.ToLowerInvariant();
                    if (stepCodeNameLo == "stop" || !stepCodeNameLo.StartsWith("stepcode"))
                    {
                        return 0;
                    }

                    return byte.Parse(stepCodeNameLo.Substring(8));
                }
            }

            public enum StepCodeValues
            {
                Stop = 0,         // 0 -> Stop
                StepCode255 = 1,  // 1 -> +/-255
                StepCode128 = 2,  // 2 -> +/-128
                StepCode64 = 3,   // 3 -> +/-64
                StepCode32 = 4,   // 4 -> +/-32
                StepCode16 = 5,   // 5 -> +/-16
                StepCode8 = 6,    // 6 -> +/-8
                StepCode4 = 7     // 7 -> +/-4
            }
        }

        /// <summary>
        /// Chooses the level used when On is switched from off to on.
        /// </summary>
        public enum OnDimBehaviour
        {
            MaxBrightness,     // aka switch on
            CustomBrightness,
            LastKnownBrightness
        }

        /// <summary>
        /// Snapshot passed to the actual-dimming-value callback; when off, PhysicalValue is 0 but
        /// LastNonZeroDimValue still carries the brightness to restore.
        /// </summary>
        public struct ActualDimmingValue
        {
            public bool IsOn;
            public byte PhysicalValue;
            public byte LastNonZeroDimValue;

            public ActualDimmingValue(bool on, byte lastNonZeroDimValue)
            {
                IsOn = on;
                LastNonZeroDimValue = lastNonZeroDimValue;
                if (on)
                {
                    PhysicalValue = lastNonZeroDimValue;
                }
                else
                {
                    PhysicalValue = 0;
                }
            }

            public override string ToString()
            {
                return string.Format("ActDimValue: {0}/phy={1}/lastDim={2}", IsOn, PhysicalValue, LastNonZeroDimValue);
            }
        }

        #endregion

        #region Private Fields

        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("LorvolinApp");
        /// <summary>
        /// Read once when the type is initialised, so a later change of the logger level does not
        /// switch debug output on or off here.
        /// </summary>
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        /// <summary>
        /// Fires TimerElapsed every DimmingSpeed while dimming and is parked with Timeout.Infinite
        /// otherwise.
        /// </summary>
        private readonly Timer _dimTimer;
        private volatile bool _isDimming;
        private volatile byte _physicalDimValue;
        /// <summary>
        /// Level the timer steps toward; only meaningful while _isDimming is true.
        /// </summary>
        private volatile byte _targetDimValue;
        private volatile bool _lastReportedInfoOnOff;
        private volatile byte _lastReportedActualDimValue;
        /// <summary>
        /// Last non-zero level, used by LastKnownBrightness and reported as LastNonZeroDimValue.
        /// </summary>
        private volatile byte _lastBrightnessOn;

        #endregion

        public KnxDimmer(Action<bool> reportInfoOnOff, Action<byte> reportKnxDimValue,
            Action<ActualDimmingValue> reportActualDimmingValue, byte minValue = 1, byte maxValue = 255, bool canTurnOffByDimmingControl = false)
        {
            _reportInfoOnOff = reportInfoOnOff;
            _reportKnxDimValue = reportKnxDimValue;
            _reportActualDimmingValue = reportActualDimmingValue;
            _minValue = minValue;
            _maxValue = maxValue;
            _canTurnOffByDimmingControl = canTurnOffByDimmingControl;

            // Before any non-zero level has been seen, turning on with LastKnownBrightness goes to
            // the minimum.
            _lastBrightnessOn = _minValue;

            DimmingSpeed = TimeSpan.FromMilliseconds(100);
            TurnOnDimBehaviour = OnDimBehaviour.MaxBrightness;
            DimmingStep = 10;

            _isDimming = false;
            // The timer is created without a due time, so it does not fire until
            // StartTimerAndPerformInitialStep calls Change.
            _dimTimer = new Timer(o =>
            {
                try
                {
                    TimerElapsed(o);
                }
                catch (Exception ex)
                {
                    Logger.Fatal("SBO: " + ex);
                    throw ex;
                }
            });
        }

        /// <summary>
        /// A start value of 0 is kept as off and any other value is clamped to the configured
        /// range; both reports are forced so listeners receive the initial state even if nothing
        /// changed.
        /// </summary>
        public void Enable(byte? initialStartValue = null)
        {
            if (initialStartValue != null)
            {
                _physicalDimValue = initialStartValue.Value == 0 ? initialStartValue.Value : CheckDimRange(initialStartValue.Value);
            }
            ReportState(true, true);
        }

        /// <summary>
        /// Set to 1 while a timer step runs; TimerElapsed uses it to drop overlapping ticks.
        /// </summary>
        private int _isDimInTimerActive = 0;
        private void TimerElapsed(Object state)
        {
            // Skips a tick while the previous step is still running, so overlapping callbacks
            // cannot apply two steps; the check and the set are one atomic exchange.
            if (Interlocked.Exchange(ref _isDimInTimerActive, 1) == 1)
            {
                return;
            }

            try
            {
                PerformDimStep();
            }
            finally
            {
                Interlocked.Exchange(ref _isDimInTimerActive, 0);
            }
        }

        /// <summary>
        /// Moves the physical level one step toward the target, never past it. For example, level
        /// 100, target 30 and step 10 gives 90; level 35 and target 30 gives 30, which stops
        /// dimming.
        /// </summary>
        private void PerformDimStep()
        {
            byte newDimVal;
            // Reads the volatile target once for the direction test.
            byte targetDimValue = _targetDimValue;

            if (targetDimValue < PhysicalDimmingValue)
            {
                newDimVal = (byte)(PhysicalDimmingValue - (byte)Math.Min(DimmingStep, _physicalDimValue - targetDimValue));
            }
            else
            {
                newDimVal = (byte)(PhysicalDimmingValue + Math.Min(DimmingStep, _targetDimValue - _physicalDimValue));
            }

            // A level below the minimum is only reachable when the target is 0 or below the
            // minimum; in either direction it jumps to 0 or to the minimum.
            if (newDimVal < _minValue)
            {
                // a little weird again because the overflow cut off
                newDimVal = (_targetDimValue == 0) ? (byte)0 : _minValue;
            }

            if (isDebugEnabled)
            {
                Logger.Debug(string.Format("dim step from {0} (0x{0:X2}) to {1} (0x{1:X2})", PhysicalDimmingValue, newDimVal));
            }
            PhysicalDimmingValue = newDimVal;

            // Reaching the target stops the timer, and StopDimming's ReportState then sends the
            // final KNX dim value.
            if (PhysicalDimmingValue == _targetDimValue)
            {
                StopDimming();
            }
        }

        #region Public Properties

        public TimeSpan DimmingSpeed { get; set; }
        public OnDimBehaviour TurnOnDimBehaviour { get; set; }

        public byte DimmingStep { get; set; }

        // currently only readonly
        public bool IsDimming { get { return _isDimming; } }

        /// <summary>
        /// Getter is true for any non-zero level; the setter first ends any running dimming.
        /// </summary>
        public bool On
        {
            get
            {
                return (_physicalDimValue != 0);
            }
            set
            {
                StopDimming();

                // Switching to the state already held does nothing further, so turning on while on
                // keeps the current brightness.
                if (value == On)
                {
                    return; // No state change!
                }

                if (value == true)
                {
                    switch (TurnOnDimBehaviour)
                    {
                        case OnDimBehaviour.CustomBrightness:
                            if (isDebugEnabled)
                            {
                                Logger.DebugFormat("turn on to custom={0}", CustomBrightnessForTurnOn ?? _maxValue);
                            }
                            // A null custom brightness falls back to the maximum, and the value is
                            // clamped to the configured range.
                            PhysicalDimmingValue = CheckDimRange(CustomBrightnessForTurnOn ?? _maxValue);
                            break;
                        case OnDimBehaviour.LastKnownBrightness:
                            if (isDebugEnabled)
                            {
                                Logger.DebugFormat("turn on to last known={0}", _lastBrightnessOn);
                            }
                            PhysicalDimmingValue = _lastBrightnessOn;
                            break;
                        default: // OnDimBehaviour.MaxBrightness
                            if (isDebugEnabled)
                            {
                                Logger.DebugFormat("turn on to max={0}", _maxValue);
                            }
                            PhysicalDimmingValue = _maxValue;
                            break;
                    }
                }
                else
                {
                    PhysicalDimmingValue = 0;
                }
            }
        }

        public byte PhysicalDimmingValue
        {
            get
            {
                return _physicalDimValue;
            }

            // Every assignment reports through ReportState, which sends only the values that
            // changed.
            internal set
            {
                _physicalDimValue = value;
                ReportState();
            }
        }

        /// <summary>
        /// Updates the last-reported values before ReportState, so the actual-dimming-value
        /// callback is not fired for this change; on/off and the KNX value can still be reported.
        /// </summary>
        public void SetPhysicalDimmingValue(byte newDimValue)
        {
            _physicalDimValue = newDimValue;
            UpdateLastReportedValues();
            ReportState();
        }

        public byte KnxDimmingValueState
        {
            get;
            private set;
        }


        public byte? CustomBrightnessForTurnOn { get; set; }

        #endregion

        #region Private Methods

        /// <summary>
        /// Each of the three reports keeps its own last-sent value and is sent when that value
        /// changes or when forced. The KNX dim value is skipped while dimming.
        /// </summary>
        private void ReportState(bool enforceReportOnOff = false, bool enforceReportDimmingValue = false)
        {
            // report info:on/off
            if (enforceReportOnOff || _lastReportedInfoOnOff != (_physicalDimValue != 0))
            {
                _lastReportedInfoOnOff = (_physicalDimValue != 0);
                _reportInfoOnOff(_lastReportedInfoOnOff);
            }

            // report actual dimming value
            if (enforceReportDimmingValue || _physicalDimValue != _lastReportedActualDimValue)
            {
                UpdateLastReportedValues();
                _reportActualDimmingValue(new ActualDimmingValue(_physicalDimValue != 0, _lastBrightnessOn));
            }

            if (enforceReportDimmingValue || (_physicalDimValue != KnxDimmingValueState && !IsDimming))
            {
                KnxDimmingValueState = _physicalDimValue;
                _reportKnxDimValue(_physicalDimValue);
            }

        }

        /// <summary>
        /// Records the level as reported and remembers it as the last brightness unless it is 0.
        /// </summary>
        private void UpdateLastReportedValues()
        {
            _lastReportedActualDimValue = _physicalDimValue;
            if (_physicalDimValue != 0)
            {
                _lastBrightnessOn = _physicalDimValue;
            }
        }

        #endregion

        #region Commands

        /// <summary>
        /// Ends any running dimming, then starts a new ramp. A target of 0 is kept only when
        /// dimming control may turn the light off; otherwise it is clamped to the minimum.
        /// </summary>
        public void DimToTarget(byte targetDimValue)
        {
            StopDimming();
            if (!_canTurnOffByDimmingControl || targetDimValue != 0)
            {
                targetDimValue = CheckDimRange(targetDimValue);
            }
            if (targetDimValue != PhysicalDimmingValue)
            {
                StartDimToTarget(targetDimValue);
            }
        }

        public void RelativeKnxDimCommand(byte knxRawData)
        {
            RelativeKnxDimCommand(new KnxRelDimCtrl(knxRawData));
        }

        /// <summary>
        /// A Stop code halts the ramp at the current level. Otherwise the step is added to or
        /// subtracted from the current target while dimming, or from the physical level when idle,
        /// so repeated commands add up.
        /// </summary>
        public void RelativeKnxDimCommand(KnxRelDimCtrl ctrl)
        {
            if (ctrl.StepCode == KnxRelDimCtrl.StepCodeValues.Stop)
            {
                if (isDebugEnabled)
                {
                    Logger.DebugFormat("stop dim cmd");
                }
                Stop();
                return;
            }

            byte curStartDim = _isDimming ? _targetDimValue : _physicalDimValue;
            if (ctrl.DimUp)
            {
                // Saturates at 255 before clamping: from 200 with a step of 64, 255 - 200 = 55 is
                // less than 64, so the target becomes 255 and is then clamped to the maximum.
                StartDimToTarget(CheckDimRange((byte)(((byte.MaxValue - curStartDim) < ctrl.StepDx) ? byte.MaxValue : (curStartDim + ctrl.StepDx))));
            }
            else if (PhysicalDimmingValue > 0)
            {
                // Floors at 0: from 50 with a step of 64 the result is 0, which then becomes off
                // or the minimum depending on the configuration.
                byte targetDimValue = (byte)((ctrl.StepDx > curStartDim) ? 0 : curStartDim - ctrl.StepDx);

                if (_canTurnOffByDimmingControl && targetDimValue < _minValue)
                {
                    targetDimValue = 0;
                }
                else
                {
                    targetDimValue = CheckDimRange(targetDimValue);
                }

                StartDimToTarget(targetDimValue);
            }
        }

        /// <summary>
        /// Clamps into the configured range; 0 becomes the minimum, so callers that allow off must
        /// test for 0 before calling.
        /// </summary>
        private byte CheckDimRange(byte targetDimValue)
        {
            if (targetDimValue < _minValue)
            {
                targetDimValue = _minValue;
            }
            else if (targetDimValue > _maxValue)
            {
                targetDimValue = _maxValue;
            }
            return targetDimValue;
        }

        /// <summary>
        /// Jumps straight to the given value, without ramping or range clamping.
        /// </summary>
        public void SetTargetValue(byte targetValue)
        {
            if (isDebugEnabled)
            {
                Logger.Debug(string.Format("set target value to {0} (0x{0:X2})", targetValue));
            }
            StopDimming();
            PhysicalDimmingValue = targetValue;
        }

        public void Stop()
        {
            StopDimming();
        }

        /// <summary>
        /// An equal target starts no ramp, so the timer only runs when there is something to move.
        /// </summary>
        private void StartDimToTarget(byte targetValue)
        {
            if (targetValue == _physicalDimValue)
            {
                return;
            }

            _targetDimValue = targetValue;
            _isDimming = true;
            if (isDebugEnabled)
            {
                Logger.Debug(string.Format("start dimming from {0} (0x{1:X2}) to {2} (0x{3:X2})", _physicalDimValue, _physicalDimValue, _targetDimValue, _targetDimValue));
            }

            StartTimerAndPerformInitialStep();
        }

        /// <summary>
        /// The first step runs at once on the caller's thread, and the timer continues at
        /// DimmingSpeed; if that first step reaches the target, dimming stops immediately.
        /// </summary>
        private void StartTimerAndPerformInitialStep()
        {
            _dimTimer.Change(DimmingSpeed, DimmingSpeed);

            PerformDimStep();
        }

        private void StopDimming()
        {
            if (IsDimming)
            {
                if (isDebugEnabled)
                {
                    Logger.Debug(string.Format("stop dim at value {0} (0x{0:X2})", PhysicalDimmingValue));
                }
                // Infinite disables the timer without disposing it so dimming can start again.
                _dimTimer.Change(Timeout.Infinite, Timeout.Infinite);
                _isDimming = false;
                // Runs after the flag is cleared so the KNX dim value held back during dimming is
                // reported now.
                ReportState();
            }
        }
        #endregion


        /// <summary>
        /// Stops dimming before disposing the timer, so a running ramp ends with a final report.
        /// </summary>
        public void Dispose()
        {
            StopDimming();
            _dimTimer.Dispose();
        }
    }
}
