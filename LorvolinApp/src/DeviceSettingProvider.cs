/*
 * Reads each TV's endpoint setting, plus slot-numbered browser links and OSD texts, from the
 * host's parameters through the connector, and caches what it reads. LoadConfiguration must run
 * for a TV before IsTvConfigured or GetConfiguredEndpoint, since those two only consult the maps
 * it fills. A TV goes into either the IP map or the host name map, depending on its bit in number
 * parameter 1.
 */
using System;
using System.Collections.Generic;
using System.Net;
using Common;
using IIscAppLoaderInterfaces;
using log4net;
using SyraTix;

namespace LorvolinApp
{
    public class DeviceSettingProvider
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private readonly IIscAppConnector _appConn;
        private readonly DeviceConfigurationReader _deviceConfigurationReader;
        private readonly Dictionary<TvNumber, IPAddress> _tvNumberToIpMap;
        private readonly Dictionary<TvNumber, string> _tvNumberToHostNameMap;
        /// <summary>
        /// Number parameter 1 is fetched on the first LoadConfiguration and reused for every later
        /// TV; each TV's bit in it selects IP or host name.
        /// </summary>
        private int? tvConfigNumberParam;

        private readonly string[] _osdTextParameter;
        private readonly string[] _linkParameter;

        public DeviceSettingProvider(IIscAppConnector appConn)
        {
            _appConn = appConn;
            _deviceConfigurationReader = new DeviceConfigurationReader();
            _tvNumberToIpMap = new Dictionary<TvNumber, IPAddress>();
            _tvNumberToHostNameMap = new Dictionary<TvNumber, string>();

            _osdTextParameter = new string[(int)NumberDefinitions.OsdTextsCount];
            _linkParameter = new string[(int)NumberDefinitions.BrowserLinksCount];
        }

        public void LoadConfiguration(TvNumber tv)
        {
            if (!tvConfigNumberParam.HasValue)
            {
                tvConfigNumberParam = _appConn.GetNumberParameter(1);
            }

            // Index 0 tests the top bit 0x80000000 and index 2 tests 0x20000000. A clear bit reads
            // IP parameter 1 + index; a set bit reads the text parameter at
            // HostNameParameterStartIndex + index.
            long curTv = 0x80000000u >> (int) tv.Index;
            long? ipv4Mode = (tvConfigNumberParam & curTv);

            if (ipv4Mode == 0)
            {
                _tvNumberToIpMap[tv] = _appConn.GetIpParameter(1 + tv.Index);
            }
            else
            {
                _tvNumberToHostNameMap[tv] = _appConn.GetTextParameter(Convert.ToUInt32(NumberDefinitions.HostNameParameterStartIndex) + tv.Index);
            }
        }

        public TvEndpoint GetConfiguredEndpoint(TvNumber tv)
        {
            if (IsTvIdentifiedByIpAddress(tv))
            {
                return new IpEndpoint(_tvNumberToIpMap[tv]);                
            }
            else
            {
                // Throws KeyNotFoundException if LoadConfiguration was never run for this TV,
                // since neither map then holds it.
                return new HostNameEndpoint(_tvNumberToHostNameMap[tv]);
            }
        }

        public bool IsTvConfigured(TvNumber tv)
        {
            // An IP entry equal to IPAddress.Any, or an empty host name, counts as not configured.
            return _tvNumberToIpMap.ContainsKey(tv) && !Equals(_tvNumberToIpMap[tv], IPAddress.Any)
                   || _tvNumberToHostNameMap.ContainsKey(tv) && !string.IsNullOrEmpty(_tvNumberToHostNameMap[tv]);
        }

        public bool IsTvIdentifiedByIpAddress(TvNumber tv)
        {
            return _tvNumberToIpMap.ContainsKey(tv);
        }

        public string GetUrl(UInt32 number)
        {
            if (number >= (uint)NumberDefinitions.BrowserLinksCount) return null;

            // Slots are fetched lazily. An empty or null text is fetched again on every call, and
            // a number past the count returns null.
            if (string.IsNullOrEmpty(_linkParameter[number]))
            {
                _linkParameter[number] = _appConn.GetTextParameter((uint)NumberDefinitions.BrowserLinksOffset + number);
            }
            return _linkParameter[number];
        }

        public string GetOsdText(byte number)
        {
            if (number >= (byte)NumberDefinitions.OsdTextsCount) return null;

            if (string.IsNullOrEmpty(_osdTextParameter[number]))
            {
                _osdTextParameter[number] = _appConn.GetTextParameter((uint)NumberDefinitions.OsdTextsOffset + number);
            }
            return _osdTextParameter[number];
        }
    }
}
