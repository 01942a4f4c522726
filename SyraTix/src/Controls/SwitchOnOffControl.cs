/*
 * Turns the TV on by sending a Wake-on-LAN magic packet to its MAC, and off with the PAC_POF
 * control command through the shared SendCtrlCmd. GetState sends a SOAP X_SendInquiryCmd and maps
 * the outcome to an ITvResponse: TvOff on BadRequest, CommunicationProblem on a transport error,
 * UnsupportedCommand on a 751 fault, and otherwise a bool or InvalidTvResponse. Once the inquiry
 * is marked unsupported, GetState skips requests until the skip counter comes around again.
 * GetCurrentOnOffState reduces that response to a nullable bool.
 */
using System;
using System.Net.NetworkInformation;
using log4net;
using SyraTix.Interfaces;
using TvHttpClient;

namespace SyraTix.Controls
{
    public class SwitchOnOffControl : ControlBase, ISwitchOnOffControl, IState
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly TvConnector _tvConnector;
        private readonly ITvHttpClient _httpClient;
        /// <summary>
        /// Set once GetState has logged an exception and cleared by the next valid response, so a
        /// run of failing polls logs only one error.
        /// </summary>
        private bool _errorLogged;
        private WakeOnLanSender _wol;

        public SwitchOnOffControl(TvConnector tvConnector, ITvHttpClient httpClient, WakeOnLanSender wol) : base(httpClient)
        {
            _tvConnector = tvConnector;
            _httpClient = httpClient;
            _wol = wol;
        }

        #region IState-members
        /// <summary>
        /// Written by GetState on each call: true only after IsValidResponse accepts the reply, and
        /// false on a transport error, an invalid reply, an exception or a skipped call.
        /// </summary>
        public bool CanGetState { get; set; }
        #endregion

        #region ISwitchOnOF-members

        public bool Switch(bool on)
        {
            try
            {
                // Wake-on-LAN needs the MAC, and it is checked before switching off as well, so an
                // unknown MAC blocks both directions.
                if (_tvConnector.CurrentMac.Equals(PhysicalAddress.None))
                {
                    ErrorInformationHandler.ErrorPublisher.Raise(this,
                        ErrorInformationHandler.ErrorCodes.NoMAC,
                        _tvConnector.TvNumber);
                    return false;
                }
                if (on)
                {
                    // Returns true once the magic packet is sent, without waiting for the TV to
                    // come up.
                    _wol.SendMagicPacket(_tvConnector.CurrentMac);
                    return true;
                }
                // Returns false when SendCtrlCmd reports an HTTP error, an empty body or PAC error
                // text; an exception it rethrows is caught below and also yields false.
                return SendCtrlCmd("PAC_POF", _tvConnector.TvIp);
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Could not switch on/off {0}! Ex:{1}", _tvConnector.TvNumber, e.Message));
                return false;
            }
        }
        
        /// <summary>
        /// Returns null whenever GetState's response does not report success, so callers can tell
        /// an unknown state apart from off.
        /// </summary>
        public bool? GetCurrentOnOffState()
        {
            var state = GetState();
            if (!state.IsSuccess())
            {
                return null; //not defined
            }
            return (bool)state.GetResult();
        }
        #endregion
        
        /// <summary>
        /// Counts only skipped calls and is never reset, so after each 751 fault the next request
        /// still comes after exactly 200 skips.
        /// </summary>
        private uint counter = 0;
        bool IsCommandSupported = true;
        private static readonly UInt32 SkipIfUnsupported = 200;
        public ITvResponse GetState()
        {
            if (!IsCommandSupported) {
                CanGetState = false;
                counter ++;
                // For example, after the first 751 fault, calls that bring counter to 1 through
                // 199 return UnsupportedCommand, and the call that brings it to 200 sends a real
                // request.
                if (counter % SkipIfUnsupported == 0) {
                    Logger.Info(String.Format("Reallow request current on/off after {0} skipped calls, may be the tv has changed", SkipIfUnsupported));
                    IsCommandSupported = true;
                } else {
                    return new UnsupportedCommand();                    
                }
            }
            try
            {
                var requestBody = ContentStringProvider.GetCurrentOnOffState();
                const string soapAction = "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendInquiryCmd\"";
                var tvIp = _tvConnector.TvIp;
                HttpErrorStates httpError;
                var response = _httpClient.SendRequest(requestBody, soapAction, tvIp, out httpError);
                if (httpError != HttpErrorStates.Success)
                {
                    CanGetState = false;
                    // The on/off state has no default value, so null is passed where the other
                    // controls pass their DefaultValue.
                    return new CommunicationProblem(null);
                }
                string resultString;
                bool isBadRequest;
                CanGetState = IsValidResponse(response, out resultString, out isBadRequest);
                if (!CanGetState)
                {
                    if (isBadRequest)
                    {
                        Logger.Info("Received http BadRequest -> TV is switching off");
                        return new TvOff(null);
                    }
				    else {
						// The same skip for 200 calls as in ProgramZapControl applies here, though
						// the warning text names the program number.
						if (IsUnsupportedCmd(response)) {
					        Logger.Warn(String.Format("Get current programnumber is an unsupported request skip for {0} calls, may be the tv has changed", SkipIfUnsupported));
					        IsCommandSupported = false;
							return new UnsupportedCommand();
						}
				    }
                    Logger.Warn("received not a valid response for on/off-state");
                    return new InvalidTvResponse();
                }
                _errorLogged = false;
                // Any valid result other than QPW:1 counts as off.
                if (resultString == "QPW:1")
                {
                    return new TvResponse(true);
                }
                return new TvResponse(false);
            }
            catch (Exception e)
            {
                // Cleared here because an exception thrown after IsValidResponse succeeded would
                // otherwise leave CanGetState true.
                CanGetState = false;
                if (!_errorLogged)
                {
                    Logger.Error(String.Format("{0}, ex:{1}", _tvConnector.TvNumber, e.Message));
                    _errorLogged = true;
                }
                return new InvalidTvResponse();
            }
        }
    }
}
