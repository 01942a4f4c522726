/*
 * Carries control and inquiry exchanges between a TV and the injected HTTP client, and reads the
 * XML replies. SendCtrlCmd builds a control body with ContentStringProvider, posts it with the
 * X_SendCtrlCmd action and checks the X_SendCtrlCmdResponse text. Subclasses send their own
 * inquiry requests and pass the HttpResponse to IsValidResponse, which extracts the
 * X_InquiryCmdResult text, and to IsUnsupportedCmd, which spots a 500 reply carrying errorCode
 * 751. Each parse sets XmlResolver to null before loading, so external entities and DTDs are not
 * resolved.
 */
using System;
using System.Net;
using System.Xml;
using log4net;
using TvHttpClient;

namespace SyraTix.Controls
{
    public class ControlBase
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly ITvHttpClient _httpClient;
        /// <summary>
        /// One provider per control, created in the constructor; subclasses use it to build their
        /// inquiry bodies.
        /// </summary>
        public ContentStringProvider ContentStringProvider { get; private set; }
        /// <summary>
        /// Read once when the type is initialised, so a later change of log level does not affect
        /// the Debug guard in IsValidResponse.
        /// </summary>
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        public ControlBase(ITvHttpClient httpClient)
        {
            _httpClient = httpClient;
            ContentStringProvider = new ContentStringProvider();
        }

        /// <summary>
        /// Returns false on a transport failure, an empty body or a non-empty result text, and true
        /// otherwise, including when the response element is absent. Exceptions such as a
        /// malformed-XML error from LoadXml are logged and rethrown, so callers must catch them.
        /// </summary>
        public bool SendCtrlCmd(string command, IPAddress ip)
        {
            try
            {
                var requestBody = ContentStringProvider.GetControlBodyContentString(command);
                HttpErrorStates httpError;
                var response = _httpClient.SendRequest(requestBody, "\"urn:lorvolin-com:service:p00ProAVControlService:1#X_SendCtrlCmd\"", ip, out httpError);
                // A transport failure is not logged here; the HTTP client's error state is the
                // only signal.
                if (httpError != HttpErrorStates.Success)
                {
                    return false;
                }
                if (String.IsNullOrEmpty(response.Body))
                {
                    Logger.Error(String.Format("Response from {0} was null or empty", ip));
                    return false;
                }
                var parsedResponse = new XmlDocument();
                parsedResponse.XmlResolver = null;
                parsedResponse.LoadXml(response.Body);
                var list = parsedResponse.GetElementsByTagName("X_SendCtrlCmdResponse");
                if (list.Count > 0)
                {
                    var result = list.Item(0).InnerText;
                    // The inner text is taken as an error message from the TV: an empty element
                    // gives "" and counts as success, while any text fails the command.
                    if (result != "")
                    {
                        Logger.ErrorFormat("PAC Error: {0}", result);
                        return false;
                    }
                }
                return true;
            }
            catch (Exception ex)
            {
                Logger.ErrorFormat("SendCtrlCmd Command ={0} IP: {1}, ex: {2}", command, ip, ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Only a 500 status is examined. Unparseable XML or a missing errorCode gives false, and
        /// the first errorCode element anywhere in the document decides the result.
        /// </summary>
        public bool IsUnsupportedCmd(HttpResponse response) {
			if (response.StatusCode != HttpStatusCode.InternalServerError) {
			    return false;
			}
            XmlDocument parsedResponse = new XmlDocument();
            parsedResponse.XmlResolver = null;
            try {
                parsedResponse.LoadXml(response.Body);
            }
            catch (Exception ex)
            {
                Logger.Warn(String.Format("response is unvalid xml-doc, {0}", ex.Message));
                return false;
            }
			string code = parsedResponse.GetElementsByTagName("errorCode").Item(0)?.InnerText;
			if (code == null) {
			    return false;
			}
			//faultstring - 751:"Your request is for an unsupported feature."
			if (code == "751") {
			    return true;
			}
			return false;
        }
        
        /// <summary>
        /// Unlike IsValidResponse, this lets LoadXml exceptions reach the caller and returns null
        /// when the element is missing.
        /// </summary>
        public string GetInquiryCmdResult(string response)
        {
            var parsedResponse = new XmlDocument();
            parsedResponse.XmlResolver = null;
            parsedResponse.LoadXml(response);
            return parsedResponse.GetElementsByTagName("X_InquiryCmdResult").Item(0)?.InnerText;
        }

        /// <summary>
        /// Checks run in order: status 200, non-empty body, parseable XML, at least one
        /// X_InquiryCmdResult, non-empty text. Only the last check leaves result set, and then as
        /// "" with false.
        /// </summary>
        public bool IsValidResponse(HttpResponse response, out string result, out bool isBadRequest)
        {
            result = null;
            isBadRequest = false;
            if (response.StatusCode != HttpStatusCode.OK)
            {
                // A 400 is flagged separately because subclasses read it as the TV switching off.
                isBadRequest = response.StatusCode == HttpStatusCode.BadRequest;
                if (isDebugEnabled) {
                    Logger.Debug(String.Format("HttpStatusCode is not {0}, is {1}", HttpStatusCode.OK, response.StatusCode));
                }
                return false;
            }

            if (String.IsNullOrEmpty(response.Body))
            {
                Logger.Warn("Response body is null or empty");
                return false;
            }

            XmlDocument parsedResponse = new System.Xml.XmlDocument();
            parsedResponse.XmlResolver = null;
            XmlNodeList nodes;
            try {
                parsedResponse.LoadXml(response.Body);
            }
            catch (Exception ex)
            {
                Logger.Warn(String.Format("response is unvalid xml-doc, {0}", ex.Message));
                return false;
            }
            nodes = parsedResponse.GetElementsByTagName("X_InquiryCmdResult");
            if (nodes.Count < 1)
            {
                Logger.Warn("no X_InquiryCmdResult-element found in response");
                return false;
            }
            result = nodes.Item(0)?.InnerText;
            if (String.IsNullOrEmpty(result))
            {
                Logger.Warn("X_InquiryCmdResult-element InnerText is null or empty");
                return false;
            }
            return true;
        }
    }
}
