/*
 * Reads the TV's current program number and changes programs by digit entry, step up or down, or
 * the last-channel command. GetState sends a program-number inquiry and parses the number after
 * the colon in the reply. When the TV answers 500 with error 751, it marks the inquiry
 * unsupported, and later calls return UnsupportedCommand without a request until the skip counter
 * reaches a multiple of 200. ZapToProgram sends the decimal digits one PAC_ICH command at a time,
 * and GetCurrentProgramNumber unwraps GetState into a nullable uint.
 */
using System;
using log4net;
using SyraTix.Interfaces;
using TvHttpClient;
using System.Threading;

namespace SyraTix.Controls
{
    public class ProgramZapControl : ControlBase, IProgramZapControl, IState //extends ControlBase // implements IProgramZapControl
    {
        #region constants 
        /// <summary>
        /// Payload for the CommunicationProblem and TvOff results, so those carry 0.
        /// </summary>
        public static readonly UInt32 DefaultValue = 0;
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly UInt32 SkipIfUnsupported = 200;

        #endregion

        #region fields
        private readonly ITvHttpClient _httpClient;
        private bool _errorLogged;
        private TvConnector _tvConnector;
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";

        /// <summary>
        /// Never reset, so retries fall on multiples of 200: if the inquiry becomes unsupported
        /// again when the counter stands at 250, the next retry comes at 400, after 150 skipped
        /// calls.
        /// </summary>
        private uint counter = 0;
        /// <summary>
        /// Starts true; cleared only by a 751 reply and set again only by the counter check below.
        /// </summary>
        bool IsCommandSupported = true;
        #endregion

        public ProgramZapControl(TvConnector tvConnector, ITvHttpClient httpClient)
            : base(httpClient)
        {
            _tvConnector = tvConnector;
            _httpClient = httpClient;
        }

        #region IState-members
        public bool CanGetState { get; set; }
        /// <summary>
        /// returns programnumber
        /// channels>200 leads to bad request for example 0201
        /// </summary>
        /// <returns></returns>
        public ITvResponse GetState()
        {
            // After the TV reports the inquiry as unsupported, polls return UnsupportedCommand
            // without a request, and every 200th call tries again; with polling every 5 s that is
            // a retry about every 16 minutes.
            if (!IsCommandSupported) {
                CanGetState = false;
                counter ++;
                // The retry call itself goes on to send a request; the other 199 calls in each
                // cycle return before the try block.
                if (counter % SkipIfUnsupported == 0) {
                    Logger.Info(String.Format("Reallow request current programnumber after {0} skipped calls, may be the tv has changed", SkipIfUnsupported));
                    IsCommandSupported = true;
                } else {
                    return new UnsupportedCommand();                    
                }
            }

            try
            {
                var requestBody = ContentStringProvider.GetCurrentProgramNumber();
                const string soapAction = "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendInquiryCmd\"";
                var tvIp = _tvConnector.TvIp;
                HttpErrorStates httpError;
                var response = _httpClient.SendRequest(requestBody, soapAction, tvIp, out httpError);
                if (httpError != HttpErrorStates.Success)
                {
                    CanGetState = false;
                    return new CommunicationProblem(DefaultValue);
                }
                string resultString;
                bool isBadRequest;
                CanGetState = IsValidResponse(response, out resultString, out isBadRequest);
                if (!CanGetState)
                {
                    if (isBadRequest)
                    {
                        Logger.Info("Received http BadRequest -> TV is switching off");
                        return new TvOff(DefaultValue);
                    }
                    else {
                        // Reached only for non-OK replies other than 400, since IsValidResponse
                        // already failed; a 500 with errorCode 751 switches the skipping on.
                        if (IsUnsupportedCmd(response)) {
                            Logger.Warn(String.Format("Get current programnumber is an unsupported request skip for {0} calls, may be the tv has changed", SkipIfUnsupported));
                            IsCommandSupported = false;
                            return new UnsupportedCommand();
                        }
                    }
                    Logger.Warn("received not a valid response for programnumber");
                    return new InvalidTvResponse();
                }
                // Takes the segment after the first colon and parses it, so a reply of "X:0012"
                // gives 12. A reply with no colon or non-digit text throws, which the catch below
                // turns into InvalidTvResponse while CanGetState stays true.
                var programNumber = Convert.ToUInt32(resultString.Split(':')[1]);
                    _errorLogged = false;
                    return new TvResponse(programNumber);
            }
            catch (Exception e)
            {
                if (!_errorLogged)
                {
                    // Only the first exception of a run is logged; a successful parse clears the
                    // flag.
                    Logger.Error(String.Format("{0}, ex:{1}", _tvConnector.TvNumber, e.Message));
                    _errorLogged = true;
                }
                return new InvalidTvResponse();
            }
        }
        #endregion

        #region commands
        /// <summary>
        /// For 125 it sends PAC_ICH:1, PAC_ICH:2 and PAC_ICH:5 with a 200 ms sleep after each
        /// digit, the last one included, so the calling thread blocks about 600 ms. A value of 0
        /// sends the single digit "0".
        /// </summary>
        public bool ZapToProgram(UInt32 value)
        {
            try
            {
                var chars = value.ToString().ToCharArray();
                for (uint i = 0; i < chars.Length; i++)
                {
                    if (!SendCtrlCmd("PAC_ICH:" + chars[i], _tvConnector.TvIp))
                    {
                        return false;
                    }
                    Thread.Sleep(200);
                }
                Logger.Info(String.Format("Zap to program byte value {0} is successful", value));
                return true;
            }
            catch (Exception)
            {
                // Only a thrown exception raises TvComm; a digit the TV rejects ends the zap with
                // false before the next digit is sent.
                ErrorInformationHandler.ErrorPublisher.Raise(this,
                    ErrorInformationHandler.ErrorCodes.TvComm,
                    _tvConnector.TvNumber);
                return false;
            }
        }

        /// <summary>
        /// up sends PAC_CHU, otherwise PAC_CHD; exceptions from SendCtrlCmd reach the caller.
        /// </summary>
        public bool Zapping(bool up)
        {
            return SendCtrlCmd(up ? "PAC_CHU" : "PAC_CHD", _tvConnector.TvIp);
        }
        #endregion

        #region msg handler methods
        public uint? GetCurrentProgramNumber()
        {
            // Each call triggers a fresh inquiry, unless the skip cycle is active, in which case
            // no request is sent.
            var state = GetState();
            if (!state.IsSuccess())
            {
                return null; //not defined
            }
            // Null unless GetState succeeded; the result is the parsed program number, unboxed as
            // uint.
            return (uint)state.GetResult();
        }
        #endregion

        public bool LastView()
        {
            // Sends PAC_LCH; like Zapping, it lets exceptions from SendCtrlCmd reach the caller.
            return SendCtrlCmd("PAC_LCH", _tvConnector.TvIp);
        }
    }
}
