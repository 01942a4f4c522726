/*
 * Builds the bodies sent to the TV as plain strings. These are SOAP envelopes that carry either a
 * control command or an inquiry code, plus the HbbTV application table that makes the TV open a
 * page on the device. Values are inserted without XML escaping, so they must contain no markup
 * characters.
 */
namespace SyraTix.Controls
{
    /// <summary>
    /// SOAP bodies for the TV's control service, and the HbbTV launch body.
    /// </summary>
    public class ContentStringProvider
    {
        private const string NamespaceXml = "urn:lorvolin-com:service:p00ProAVControlService:1";

        /// <summary>
        /// Wraps value in an argument element inside the action element of the control namespace.
        /// For example, SoapBody("X_SendInquiryCmd", "X_InquiryCmd", "QAV") gives
        /// &lt;u:X_SendInquiryCmd
        /// xmlns:u="..."&gt;&lt;X_InquiryCmd&gt;QAV&lt;/X_InquiryCmd&gt;&lt;/u:X_SendInquiryCmd&gt;
        /// inside s:Body.
        /// </summary>
        private static string SoapBody(string action, string argument, string value)
        {
            return "<?xml version=\"1.0\" encoding=\"utf-8\"?>\r\n" +
                   "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">" +
                   $"<s:Body><u:{action} xmlns:u=\"{NamespaceXml}\"><{argument}>{value}</{argument}></u:{action}></s:Body></s:Envelope>";
        }

        /// <summary>
        /// The command text is inserted unchanged, so its format is up to the caller.
        /// </summary>
        public string GetControlBodyContentString(string command)
        {
            return SoapBody("X_SendCtrlCmd", "X_CtrlCmd", command);
        }

        /// <summary>
        /// Inquiries use the same envelope but the X_SendInquiryCmd action and the X_InquiryCmd
        /// argument. Each getter below only supplies its three-letter query code.
        /// </summary>
        private static string Inquiry(string query)
        {
            return SoapBody("X_SendInquiryCmd", "X_InquiryCmd", query);
        }

        public string GetCurrentOnOffState()
        {
            return Inquiry("QPW");
        }

        public string GetCurrentMuteStatus()
        {
            return Inquiry("QAM");
        }

        public string GetCurrentVolumeLevel()
        {
            return Inquiry("QAV");
        }

        public string GetCurrentSource()
        {
            return Inquiry("QMI");
        }

        /// <summary>
        /// Answered "QCH:number".
        /// </summary>
        public string GetCurrentProgramNumber()
        {
            return Inquiry("QCH");
        }

        /// <summary>
        /// The HbbTV launch body: an XML application information table that starts the page
        /// http://deviceIp/OSD_URL_tvIndex.html.
        /// </summary>
        public string GetLaunchCmd(string deviceIp, uint tvIndex)
        {
            return "<?xml version=\"1.0\" encoding=\"UTF-8\"?>" +
                   "<mhp:ServiceDiscovery xmlns:mhp=\"urn:dvb:mhp:2009\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\">" +
                   "<mhp:ApplicationDiscovery DomainName=\"lorvolin\"><mhp:ApplicationList><mhp:Application>" +
                   "<mhp:appName Language=\"eng\">OSD</mhp:appName>" +
                   "<mhp:applicationIdentifier><mhp:orgId>1</mhp:orgId><mhp:appId>1</mhp:appId></mhp:applicationIdentifier>" +
                   "<mhp:applicationDescriptor><mhp:type><mhp:OtherApp>application/vnd.hbbtv.xhtml+xml</mhp:OtherApp></mhp:type>" +
                   "<mhp:controlCode>AUTOSTART</mhp:controlCode><mhp:visibility>VISIBLE_ALL</mhp:visibility>" +
                   "<mhp:serviceBound>false</mhp:serviceBound><mhp:priority>1</mhp:priority><mhp:version>01</mhp:version>" +
                   "</mhp:applicationDescriptor>" +
                   $"<mhp:applicationTransport xsi:type=\"mhp:HTTPTransportType\"><mhp:URLBase>http://{deviceIp}/</mhp:URLBase></mhp:applicationTransport>" +
                   $"<mhp:applicationLocation>OSD_URL_{tvIndex}.html</mhp:applicationLocation>" +
                   "</mhp:Application></mhp:ApplicationList></mhp:ApplicationDiscovery></mhp:ServiceDiscovery>";
        }
    }
}
