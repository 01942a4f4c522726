/*
 * Reads and sets the TV's input source, translating between KNX source numbers and the TV's
 * command strings through SourceInfoProvider. GetState sends a current-source inquiry and maps the
 * X_InquiryCmdResult text to a source number with GetTvSourceNumber. SetTvSource checks the
 * requested number against the KnxSources enum before sending the matching PAC command.
 * GetCurrentSourceNumber unwraps GetState into a nullable byte for callers.
 */
using System;
using log4net;
using SyraTix.Interfaces;
using TvHttpClient;

namespace SyraTix.Controls
{
    public class SourceControl : ControlBase, ISourceControl, IState // extends ControlBase //implements ISourceControl 
    {
        /// <summary>
        /// Payload for the CommunicationProblem and TvOff results, so those carry source 0.
        /// </summary>
        public static readonly byte DefaultValue = 0;
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly ITvHttpClient _httpClient;
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";
        private readonly TvConnector _tvConnector;
        private bool _errorLogged;
        /// <summary>
        /// One mapping helper per control, used in both directions: reply text to source number,
        /// and KnxSources member to PAC command.
        /// </summary>
        private readonly SourceInfoProvider _sourceInfoProvider = new SourceInfoProvider();

        public SourceControl(TvConnector tvConnector, ITvHttpClient httpClient) : base(httpClient)
        {
            _tvConnector = tvConnector;
            _httpClient = httpClient;
        }

        #region IState-members
        public bool CanGetState { get; set; }
        public ITvResponse GetState()
        {
            try
            {
                var requestBody = ContentStringProvider.GetCurrentSource();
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
                    Logger.Warn("received not a valid response for sourcenumer");
                    return new InvalidTvResponse();
                }
                // Mapping happens only after validation, so resultString is non-empty here; an
                // exception from the mapping lands in the catch below.
                var curSource = _sourceInfoProvider.GetTvSourceNumber(resultString);
                _errorLogged = false;
                return new TvResponse(curSource);
            }
            catch (Exception e)
            {
                // The first exception in a run is logged as an error and the following ones as
                // warnings, until a successful read clears the flag.
                if (!_errorLogged)
                {
                    Logger.Error(String.Format("Could not get current source, {0}! Ex:{1}", _tvConnector.TvNumber, e.Message));
                    _errorLogged = true;
                }
                else
                {
                    Logger.Warn(String.Format("Could not get current source, {0}! Ex:{1}", _tvConnector.TvNumber, e.Message));
                }
                return new InvalidTvResponse();
            }
        }
        #endregion 

        #region msg handler methods
        /// <summary>
        /// Off is rejected with an exception instead of false, so callers have to handle that case
        /// separately.
        /// </summary>
        public bool SetTvSource(byte sourceNumber)
        {
            if (sourceNumber == (byte)SourceInfoProvider.KnxSources.Off)
            {
                //no audio-/hdmi switching
                throw new ArgumentException("Source 0=Off not allowed");
            }
            // A number that is not a KnxSources member, or is Unknown, raises SrcOutOfRng for this
            // TV and returns false without contacting it.
            if (!Enum.IsDefined(typeof(SourceInfoProvider.KnxSources), sourceNumber) || sourceNumber == (byte)SourceInfoProvider.KnxSources.Unknown)
            {
                ErrorInformationHandler.ErrorPublisher.Raise(this,
                    ErrorInformationHandler.ErrorCodes.SrcOutOfRng,
                    _tvConnector.TvNumber);
                return false;
            }
            try
            {
                var cmd = _sourceInfoProvider.GetTvSourcePACValue((SourceInfoProvider.KnxSources) sourceNumber);
                // The bool from SendCtrlCmd is not checked and a thrown exception is logged and
                // raised as SrcOutOfRng, so the method returns true whenever validation passed.
                SendCtrlCmd(cmd, _tvConnector.TvIp);
            }
            catch (Exception e)
            {
                Logger.Error(e.Message);
                ErrorInformationHandler.ErrorPublisher.Raise(this,
                    ErrorInformationHandler.ErrorCodes.SrcOutOfRng,
                    _tvConnector.TvNumber);
            }
            return true;
        }
        /// <summary>
        /// returns current db-source-number for example DVI-D=2 - see Hbbtv.Source
        /// </summary>
        /// <returns></returns>
        public byte? GetCurrentSourceNumber()
        {
            var state = GetState();
            if (!state.IsSuccess())
            {
                return null; //not defined
            }
            // Null unless GetState succeeded; otherwise the mapped source number, unboxed as byte.
            return (byte)state.GetResult();
        }
        #endregion 
    }
}
