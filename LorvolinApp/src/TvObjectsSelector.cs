/*
 * Keeps the created TV devices in a list and finds them by linear search on TvNumber equality.
 * GetTvDevice returns null when none matches, and with duplicates the first one added wins.
 */
using System.Collections.Generic;
using Common;

namespace LorvolinApp
{
    public class TvObjectsSelector
    {
        List<TvDevice> _tvDevices;
        public TvObjectsSelector()
        {
            _tvDevices = new List<TvDevice>();
        }
        public void AddTvDevice(TvDevice tvDevice)
        {
            _tvDevices.Add(tvDevice);
        }

        public TvDevice GetTvDevice(TvNumber tv)
        {
            return _tvDevices.Find(device => Equals(device.TvNumber, tv));
        }

        public bool Exists(TvNumber tv)
        {
            return _tvDevices.Exists(device => Equals(device.TvNumber, tv));
        }
    }
}
