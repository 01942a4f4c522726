using System.IO;
using System.Linq;

namespace IscAppConnectorHost.InformationProvider
{
    /// <summary>
    /// Finds a mounted SD card (an mmcblk device) in the mount table.
    /// </summary>
    internal class SdCardInformationProvider
    {
        public bool IsSdCardPresent
        {
            get { return GetSdCardPath() != string.Empty; }
        }

        /// <summary>
        /// The card's mount folder with a trailing /, or an empty string.
        /// </summary>
        public string GetSdCardPath()
        {
            if (!File.Exists("/proc/mounts"))
            {
                return string.Empty;
            }
            var mount = File.ReadAllLines("/proc/mounts")
                .Select(line => line.Split(' '))
                .FirstOrDefault(fields => fields.Length > 1 && fields[0].StartsWith("/dev/mmcblk"));
            return mount == null ? string.Empty : mount[1].TrimEnd('/') + "/";
        }
    }
}
