/*
 * Translates between the TV's source strings and the KnxSources numbers. The constructor fills
 * three lookup tables once: PAC_IMS names to sources, QMI responses to sources, and sources to
 * byte values. It also fills a list of defined mode names. Outside the constructor, nothing in the
 * class modifies these tables; the public methods only read them. Unknown QMI responses map to
 * 0xFF, while PAC_IMS lookups and the reverse name lookup throw on a missing entry.
 */
using System.Collections.Generic;
using System.Linq;

namespace SyraTix
{

    /// <summary>
    /// Maps TV source strings to and from the automation source numbers. The PAC_IMS names and QMI
    /// responses must list the same sources.
    /// </summary>
    public class SourceInfoProvider
    {
        /// <summary>
        /// Byte-backed, so each member converts directly to the number sent on the automation side.
        /// Off has no entry in any table.
        /// </summary>
        public enum KnxSources : byte
        {
            Off = 0x00,
            TvMode = 0x01,
            AnalogTv = 0x02,
            DVBT = 0x03,
            DVBS = 0x04,
            Freesat = 0x05,
            DVBC = 0x06,
            SAT_IP = 0x07,
            Video1 = 0x08,
            Video2 = 0x09,
            Component1 = 0x0A,
            HDMI1 = 0x0B,
            HDMI2 = 0x0C,
            HDMI3 = 0x0D,
            HDMI4 = 0x0E,
            DisplayPort = 0x0F,
            SD_USB = 0x10,
            Unknown = 0xFF
        }

        /// <summary>
        /// Keyed by the exact QMI response string. The default comparer is used, so lookups are
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, KnxSources> _responseToSourceName;
        /// <summary>
        /// Only the keys are consulted, by IsValidSourceNumber, to decide which source numbers are
        /// accepted.
        /// </summary>
        private readonly Dictionary<KnxSources, byte> _sourceNumberToSourceValueMap;
        /// <summary>
        /// Keyed by PAC_IMS name. GetTvSourcePACValue searches it by value, so each source should
        /// appear only once here.
        /// </summary>
        private readonly Dictionary<string, KnxSources> _sourceNameToSourceNumberMap;
        private List<string> _definedModes;

        public SourceInfoProvider()
        {
            _responseToSourceName = new Dictionary<string, KnxSources>();
            _sourceNumberToSourceValueMap = new Dictionary<KnxSources, byte>();
            _sourceNameToSourceNumberMap = new Dictionary<string, KnxSources>();
            _definedModes = new List<string>();
            // The init calls fill independent collections, so their order does not matter.
            InitSourceNumberToSourceValueMap();
            InitSourceNameToSourceNumberMap();
            InitResponseToSourceName();
            InitDefinedModes();

        }
        /// <summary>
        /// Does a linear scan over the map's values. Example: HDMI2 gives "PAC_IMS:H2".
        /// </summary>
        public string GetTvSourcePACValue(KnxSources source)
        {
            // Throws when no PAC_IMS entry exists for the source, as with Off or Unknown.
            return _sourceNameToSourceNumberMap.First(pair => pair.Value == source).Key;
        }

        /// <summary>
        /// An unknown response gives 0xFF, not an exception.
        /// </summary>
        public byte GetTvSourceNumber(string searchName)
        {
            KnxSources kSrc;

            // Needs an exact match. A null searchName makes TryGetValue throw
            // ArgumentNullException.
            if (!_responseToSourceName.TryGetValue(searchName, out kSrc))
            {
                kSrc = KnxSources.Unknown;
            }
            // Convert.ToByte yields the enum's numeric value. Example: "QMI:H1" gives 0x0B, and
            // "QMI:XYZ" gives 0xFF.
            return System.Convert.ToByte(kSrc); 
        }

        public string GetTvSourceValue(string sourceName)
        {
            // Null or empty returns an empty string instead of a number.
            if (string.IsNullOrEmpty(sourceName))
            {
                return string.Empty;
            }
            // Throws for a nonempty name that is not a PAC_IMS key; the result is the decimal
            // source number, e.g. "PAC_IMS:H1" gives "11".
            int sourceIndex = (byte)_sourceNameToSourceNumberMap[sourceName];
            return sourceIndex.ToString();
        }

        /// <summary>
        /// Any byte can be cast to the enum without an exception. Example: 0x11 is not a key, so
        /// the result is false.
        /// </summary>
        public bool IsValidSourceNumber(byte sourceNumber)
        {
            // Off and Unknown are not in the map, so they are never valid source numbers.
            return _sourceNumberToSourceValueMap.Keys.Contains((KnxSources)sourceNumber);
        }

        public bool IsDefinedMode(string mode)
        {
            // Case-insensitive because entries are stored upper case; a null mode throws.
            return _definedModes.Contains(mode.ToUpper());
        }

        /// <summary>
        /// "TV" is the only defined mode, so any other mode string is rejected.
        /// </summary>
        private void InitDefinedModes()
        {
            _definedModes.Add("TV");
        }

        /// <summary>
        /// Each entry pairs a PAC_IMS name with a source. A new source needs an entry here, in the
        /// QMI map and in the value map, or lookups for it will throw or return Unknown.
        /// </summary>
        private void InitSourceNameToSourceNumberMap()
        {
            _sourceNameToSourceNumberMap.Add("PAC_IMS:TV", KnxSources.TvMode);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:TVA", KnxSources.AnalogTv);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:TVD", KnxSources.DVBT);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:BS1", KnxSources.DVBS);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:BS2", KnxSources.Freesat);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:CAB", KnxSources.DVBC);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:SIP", KnxSources.SAT_IP);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:V1", KnxSources.Video1);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:V2", KnxSources.Video2);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:C1", KnxSources.Component1);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:H1", KnxSources.HDMI1);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:H2", KnxSources.HDMI2);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:H3", KnxSources.HDMI3);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:H4", KnxSources.HDMI4);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:DP1", KnxSources.DisplayPort);
            _sourceNameToSourceNumberMap.Add("PAC_IMS:SDU", KnxSources.SD_USB);
        }

        /// <summary>
        /// Mirrors the PAC_IMS table with the QMI prefix. A source missing here is reported as
        /// Unknown (0xFF).
        /// </summary>
        private void InitResponseToSourceName()
        {
            _responseToSourceName.Add("QMI:TV", KnxSources.TvMode);
            _responseToSourceName.Add("QMI:TVA", KnxSources.AnalogTv);
            _responseToSourceName.Add("QMI:TVD", KnxSources.DVBT);
            _responseToSourceName.Add("QMI:BS1", KnxSources.DVBS);
            _responseToSourceName.Add("QMI:BS2", KnxSources.Freesat);
            _responseToSourceName.Add("QMI:CAB", KnxSources.DVBC);
            _responseToSourceName.Add("QMI:SIP", KnxSources.SAT_IP);
            _responseToSourceName.Add("QMI:V1", KnxSources.Video1);
            _responseToSourceName.Add("QMI:V2", KnxSources.Video2);
            _responseToSourceName.Add("QMI:C1", KnxSources.Component1);
            _responseToSourceName.Add("QMI:H1", KnxSources.HDMI1);
            _responseToSourceName.Add("QMI:H2", KnxSources.HDMI2);
            _responseToSourceName.Add("QMI:H3", KnxSources.HDMI3);
            _responseToSourceName.Add("QMI:H4", KnxSources.HDMI4);
            _responseToSourceName.Add("QMI:DP1", KnxSources.DisplayPort);
            _responseToSourceName.Add("QMI:SDU", KnxSources.SD_USB);
        }

        /// <summary>
        /// A KnxSources member without an entry here fails IsValidSourceNumber even if both string
        /// maps list it.
        /// </summary>
        private void InitSourceNumberToSourceValueMap()
        {
            // This values a send via TV Transponder
            _sourceNumberToSourceValueMap.Add(KnxSources.TvMode, 0x48);
            _sourceNumberToSourceValueMap.Add(KnxSources.AnalogTv, 0x72);
            _sourceNumberToSourceValueMap.Add(KnxSources.DVBT, 0x73);
            _sourceNumberToSourceValueMap.Add(KnxSources.DVBS, 0x74);
            _sourceNumberToSourceValueMap.Add(KnxSources.Freesat, 0x75);
            _sourceNumberToSourceValueMap.Add(KnxSources.DVBC, 0x76);
            _sourceNumberToSourceValueMap.Add(KnxSources.SAT_IP, 0x77);
            _sourceNumberToSourceValueMap.Add(KnxSources.Video1, 0x78);
            _sourceNumberToSourceValueMap.Add(KnxSources.Video2, 0x79);
            _sourceNumberToSourceValueMap.Add(KnxSources.Component1, 0x7A);
            _sourceNumberToSourceValueMap.Add(KnxSources.HDMI1, 0x7B);
            _sourceNumberToSourceValueMap.Add(KnxSources.HDMI2, 0x7C);
            _sourceNumberToSourceValueMap.Add(KnxSources.HDMI3, 0x7D);
            _sourceNumberToSourceValueMap.Add(KnxSources.HDMI4, 0x7E);
            _sourceNumberToSourceValueMap.Add(KnxSources.DisplayPort, 0x7F);
            _sourceNumberToSourceValueMap.Add(KnxSources.SD_USB, 0x80);
        }
    }
}
