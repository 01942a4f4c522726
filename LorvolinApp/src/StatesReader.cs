/*
 * Polls one TV's state: for each AppCos in the given map it calls the state function and writes
 * the result under the AppCos value cast to an id. Good responses raise Non through ErrorPublisher
 * and re-arm two flags. Failed or off responses write a fallback value when one is given, and
 * exceptions raise GetState once per run of failures. The cancellation token is checked after each
 * state call returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Common;
using log4net;
using SyraTix.Controls;
using ErrorInformationHandler;

namespace LorvolinApp
{
    public class StatesReader
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");

        private readonly Dictionary<AppCos, Func<ITvResponse>> _coToStateAction;
        private readonly TvNumber _tvNumber;

        /// <summary>
        /// These one-shot flags are kept across ReadStates calls and shared by every object of this
        /// TV. _errorWrittenToKnx limits GetState raises to one per failure streak;
        /// _sendRequestErrorLogged limits the fallback warning the same way.
        /// </summary>
        private bool _errorWrittenToKnx;
        private readonly ValueToKnxWriter _valueToKnxWriter;
        private bool _sendRequestErrorLogged;

        public StatesReader(ValueToKnxWriter valueToKnxWriter, Dictionary<AppCos, Func<ITvResponse>> coToStateAction, TvNumber tvIndex)
        {
            _valueToKnxWriter = valueToKnxWriter;
            _coToStateAction = coToStateAction;
            _tvNumber = tvIndex;
        }

        public void ReadStates(CancellationToken ct)
        {
            try
            {
                foreach (var coStateMap in _coToStateAction)
                {
                    var currentCo = (UInt32)coStateMap.Key;
                    try
                    {
                        var receivedState = coStateMap.Value();
                        // Checked after the call returns, so a state read while cancellation is
                        // pending is discarded and nothing is written for it.
                        if (ct.IsCancellationRequested)
                        {
                            return;
                        }
                        // A null response is skipped without logging and without touching the
                        // flags.
                        if (receivedState == null) continue;
                        if (receivedState is TvResponse)
                        {
                            _valueToKnxWriter.WriteValueToKnx(currentCo, receivedState.GetResult());
                            // Every good response raises Non, which clears the TV's error, and
                            // re-arms both one-shot log flags.
                            ErrorPublisher.Raise(this, ErrorCodes.Non, _tvNumber);
                            _errorWrittenToKnx = false;
                            _sendRequestErrorLogged = false;
                        }
                        else if (receivedState is CommunicationProblem || receivedState is TvOff)
                        {
                            // A TV that is off or unreachable may still supply a fallback value.
                            // It is written, and the warning is logged only for the first such
                            // write after a good response.
                            var result = receivedState.GetResult();
                            if (result != null)
                            {
                                if (!_sendRequestErrorLogged)
                                {
                                    Logger.Warn("Failed to request state, write fallback value");
                                    _sendRequestErrorLogged = true;
                                }
                                _valueToKnxWriter.WriteValueToKnx(currentCo, result);
                            }
                            else
                            {
                                // Without a fallback value, this warning is logged on every poll.
                                Logger.Warn("Failed to request state");
                            }
                        }
                        else if (receivedState is InvalidTvResponse)
                        {
                            // An invalid response writes nothing and leaves the flags and the
                            // error state as they are.
                            Logger.Warn("Failed to request state, received invalid response");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only the first failure in a row raises GetState; later ones are
                        // only logged until a good response resets the flag.
                        if (!_errorWrittenToKnx)
                        {
                            Logger.Error(string.Format("Error getting the state, coId{0}, {1}, ex:{2}", currentCo, _tvNumber, ex.Message));
                            ErrorPublisher.Raise(this, ErrorCodes.GetState, _tvNumber);
                            _errorWrittenToKnx = true;
                        }
                        else
                        {
                            Logger.Warn(string.Format("Error getting the state, coId{0}, {1}, ex:{2}", currentCo, _tvNumber, ex.Message));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Any error outside the per-object handling stops the whole poll and always raises
                // GetState.
                Logger.Error(string.Format("Reading states quits! ex:{0}", ex.Message));
                ErrorPublisher.Raise(this, ErrorCodes.GetState, _tvNumber);
            }
        }
    }
}
