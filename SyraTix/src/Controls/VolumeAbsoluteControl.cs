/*
 * Reads and sets a TV's speaker volume by sending SOAP requests through the shared HTTP client to
 * the address held by the TvConnector. GetState sends a volume inquiry and sorts transport
 * failures, bad requests and invalid replies into distinct ITvResponse types; otherwise it
 * extracts the digits of the reply as a TvVolume, which GetVolume unwraps. SetVolumeAbsolute and
 * VolumeUpDown send control commands, and VolumeUpDown also checks the response body for an error
 * text.
 */
using System;
using System.Linq;
using System.Net;
using System.Xml;
using SyraTix.Interfaces;
using TvHttpClient;
using log4net;

namespace SyraTix.Controls
{
    public class VolumeAbsoluteControl : ControlBase, IVolumeAbsoluteControl
    {
        /// <summary>
        /// XML namespace used to find the X_SendCtrlCmdResponse element in VolumeUpDown replies.
        /// </summary>
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly TvConnector _tvConnector;
        private readonly ITvHttpClient _httpClient;
        /// <summary>
        /// Cleared after every successful GetState so that the next failure is logged again.
        /// </summary>
        private bool _errorLogged; // log errors only once

        public VolumeAbsoluteControl(TvConnector tvConnector, ITvHttpClient httpClient)
            : base(httpClient)
        {
            _tvConnector = tvConnector;
            _httpClient = httpClient;
        }

        /// <summary>
        /// Written by GetState: false on a transport failure, otherwise whether IsValidResponse
        /// accepted the reply. An exception inside GetState can leave the previous value in place.
        /// </summary>
        public bool CanGetState { get; set; }

        /// <summary>
        /// Returns null whenever GetState reports no success, which covers the off, invalid and
        /// communication-problem cases; otherwise it returns the TvVolume parsed by GetState.
        /// </summary>
        public TvVolume GetVolume()
        {
            ITvResponse tvResponse = GetState();
            if (!tvResponse.IsSuccess())
            {
                return null;
            }
            return (TvVolume) tvResponse.GetResult();
        }

        public void SetVolumeAbsolute(TvVolume volume)
        {
            try
            {
                // The value is zero-padded to three digits, so a volume of 47 is sent as
                // PAC_AVL:047.
                string contentString = $"PAC_AVL:{volume.Value:000}";
                Logger.Info($"Calling SetVolumeAbsolute.SendCtrlCmd {contentString}");
                SendCtrlCmd(contentString, _tvConnector.TvIp);
            }
            catch (Exception ex)
            {
                Logger.Error(ex);
                // Any failure is logged and rethrown as a plain Exception whose message is the
                // full text of the original, so callers cannot catch the original exception type.
                throw new Exception(ex.ToString());
            }
        }

        /// <summary>
        /// Increases/Decreases the tv speaker volume
        /// returs true on success otherwise false
        /// </summary>
        public bool VolumeUpDown(string command)
        {
            string errorString = string.Empty;
            try
            {
                string contentString = ContentStringProvider.GetControlBodyContentString(command);
                const string soapAction = "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendCtrlCmd\"";
                IPAddress tvIp = _tvConnector.TvIp;
                HttpErrorStates errorState;
                HttpResponse response = _httpClient.SendRequest(contentString, soapAction, tvIp,
                    out errorState);

                if (errorState != HttpErrorStates.Success)
                {
                    return false;
                }

                // parse answers
                if (string.IsNullOrEmpty(response.Body))
                {
                    Logger.Warn($"Failed to send volume up/down to {_tvConnector.TvIp} {errorState}");
                    return false;
                }
                var xmlDocument = new XmlDocument();
                xmlDocument.LoadXml(response.Body);

                // The inner text of the first X_SendCtrlCmdResponse element is treated as an error
                // text, and empty means success. If the element is missing, the null Item(0)
                // throws and the catch below logs and rethrows.
                errorString = xmlDocument.GetElementsByTagName("X_SendCtrlCmdResponse",
                    NamespaceXml).Item(0).InnerText;

                if (!string.IsNullOrEmpty(errorString))
                {
                    Logger.ErrorFormat("Could not increase / decrease volume TV{0}", _tvConnector.TvNumber);
                    Logger.Error("PAC Error : " + errorString);
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("Could not increase / decrease volume PAC Error TV{0}: {1}. ex:{2}",
                    _tvConnector.TvNumber, errorString, ex.Message);
                // Unlike GetState, this method rethrows exceptions after logging them, so callers
                // must handle them.
                throw;
            }
        }

        public ITvResponse GetState()
        {
            try
            {
                string contentString = ContentStringProvider.GetCurrentVolumeLevel();
                const string soapAction = "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendInquiryCmd\"";
                IPAddress tvIp = _tvConnector.TvIp;
                HttpErrorStates errorState;
                HttpResponse response = _httpClient.SendRequest(contentString, soapAction, tvIp,
                    out errorState);

                if (errorState != HttpErrorStates.Success)
                {
                    CanGetState = false;
                    return new CommunicationProblem(null);
                }

                string resultString;
                bool httpBadRequest;
                // IsValidResponse supplies both the validity flag and whether the reply was an
                // HTTP bad request. A bad request maps to TvOff, and any other invalid reply maps
                // to InvalidTvResponse.
                CanGetState = IsValidResponse(response, out resultString, out httpBadRequest);
                if (!CanGetState)
                {
                    if (httpBadRequest)
                    {
                        // this happens because the tv http client receives http bad request 
                        // -> tv is switching on or off -> tv is not online
                        Logger.Info("Received http BadRequest -> TV is switching off");
                        return new TvOff(null);
                    }
                    Logger.Warn("received not a valid response for volume");
                    return new InvalidTvResponse();
                }

                // examples : 047 or error string
                string digits = "";
                // filter number chars from response
                foreach (char t in resultString)
                {
                    if (char.IsDigit(t))
                    {
                        digits += t.ToString();
                    }
                }
                // got digits for volume?
                byte volumeInt = 0;
                if (digits.Length > 0)
                {
                    // convert to number
                    volumeInt = byte.Parse(digits);
                }

                _errorLogged = false;
                var volume = new TvVolume(volumeInt);
                return new TvResponse(volume);
            }
            catch (Exception ex)
            {
                // Only the first failure in a row is logged; every failure still returns
                // InvalidTvResponse.
                if (!_errorLogged)
                {
                    Logger.ErrorFormat($"Could not get volume PAC Error {_tvConnector.TvNumber}, ex:{ex.Message}");
                    _errorLogged = true;
                }
                return new InvalidTvResponse();
            }
        }
    }
}
