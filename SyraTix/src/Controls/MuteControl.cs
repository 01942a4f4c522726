/*
 * Reads and sets the TV's audio mute through the ControlBase exchanges. GetState sends a
 * mute-status inquiry to the connector's current IP and turns the outcome into
 * CommunicationProblem, TvOff (HTTP 400), InvalidTvResponse or a TvResponse holding a bool,
 * keeping CanGetState in step. IsMute unwraps that result into a nullable bool, and Mute sends a
 * PAC_AMT control command. Two flags keep a lasting fault from being logged on every poll, and a
 * valid reply clears them.
 */
using System;
using log4net;
using SyraTix.Interfaces;
using TvHttpClient;

namespace SyraTix.Controls
{
    public class MuteControl : ControlBase,  IMuteControl, IState //extends ControlBase implements IMuteControl
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        /// <summary>
        /// Set after the first BadRequest is logged so that a run of 400 replies logs once; cleared
        /// by a valid reply.
        /// </summary>
        private bool _isBadRequestLogged;
        private readonly ITvHttpClient _httpClient;
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";
        private readonly TvConnector _tvConnector;
        /// <summary>
        /// Same suppression for exceptions: only the first in a run is logged as an error.
        /// </summary>
        private bool _errorLogged;

        public MuteControl(TvConnector tvConnector, ITvHttpClient httpClient) : base(httpClient)
        {
            _httpClient = httpClient;
            _tvConnector = tvConnector;
        }

        #region IState-Members
        /// <summary>
        /// True only after a reply that passed IsValidResponse and held QAM:1 or QAM:0; the
        /// exception path leaves it unchanged.
        /// </summary>
        public bool CanGetState { get; set; }
        public ITvResponse GetState()
        {
            //state is only publish to knx
            //State (1/0) is according to documentation "Mute on/off", but after testing it seems to be 
            //"Speaker on/off"
            try
            {
                var requestBody = ContentStringProvider.GetCurrentMuteStatus();
                const string soapAction = "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendInquiryCmd\"";
                var tvIp = _tvConnector.TvIp;
                HttpErrorStates httpError;
                var response = _httpClient.SendRequest(requestBody, soapAction, tvIp, out httpError);
                if (httpError != HttpErrorStates.Success)
                {
                    CanGetState = false;
                    return new CommunicationProblem(null);
                }
                string resultString;
                bool isBadRequest;
                CanGetState = IsValidResponse(response, out resultString, out isBadRequest);
                if (!CanGetState)
                {
                    if (isBadRequest)
                    {
                        if (!_isBadRequestLogged)
                        {
                            Logger.Info("Received http BadRequest -> TV is switching off");
                            _isBadRequestLogged = true;
                        }
                        return new TvOff(null);
                    }
                    Logger.Warn("received not a valid response for mute");
                    return new InvalidTvResponse();
                }
                // Reaching here means the exchange was valid, so both suppression flags reset and
                // the next fault is logged again.
                _isBadRequestLogged = false;
                _errorLogged = false;
                if (resultString == "QAM:1")
                {
                    //Speaker is on
                    return new TvResponse(true);
                }
                else if (resultString == "QAM:0")
                {
                    //Speaker ist off
                    return new TvResponse(false);
                }
                else
                {
                    // Any other text, for example "QAM:2", clears CanGetState even though the HTTP
                    // exchange itself was valid.
                    Logger.Error("Wrong InquiryCmdResult : " + resultString);
                    CanGetState = false;
                    return new InvalidTvResponse();
                }
            }
            catch (Exception ex)
            {
                if (!_errorLogged)
                {
                    Logger.Error(ex.Message);
                    _errorLogged = true;
                }
                return new InvalidTvResponse();
            }
        }

        public bool? IsMute()
        {            
            // Null whenever GetState is not a success (no connection, TV off, invalid reply);
            // otherwise the bool from the QAM reply, passed through unchanged.
            var state = GetState();
            if (!state.IsSuccess())
            {
                return null; //not defined
            }
            return (bool)state.GetResult();            
        }
        #endregion 

        #region IMuteControl Members
        public void Mute(bool on)
        {
            try
            {
                // on=true sends PAC_AMT:1, false sends PAC_AMT:0. The bool from SendCtrlCmd is
                // discarded, so a rejected command goes unreported; only exceptions are logged.
                SendCtrlCmd(String.Format("PAC_AMT:{0}", on ? "1" : "0"), _tvConnector.TvIp);
            }
            catch (Exception e)
            {
                Logger.Error(String.Format("Failed to change mute {0}", e.Message));
            }
        }
        #endregion        
    }
}
