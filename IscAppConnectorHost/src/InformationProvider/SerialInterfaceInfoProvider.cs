using System.IO;
using System.Linq;

namespace IscAppConnectorHost.InformationProvider
{
    /// <summary>
    /// Finds a USB serial device under /dev.
    /// </summary>
    internal class SerialInterfaceInfoProvider
    {
        public bool IsSerialPortPresent
        {
            get { return GetSerialPortName() != string.Empty; }
        }

        /// <summary>
        /// The first ttyUSB or ttyACM device, or an empty string.
        /// </summary>
        public string GetSerialPortName()
        {
            if (!Directory.Exists("/dev"))
            {
                return string.Empty;
            }
            return Directory.GetFiles("/dev", "ttyUSB*").Concat(Directory.GetFiles("/dev", "ttyACM*"))
                .OrderBy(name => name).FirstOrDefault() ?? string.Empty;
        }
    }
}
