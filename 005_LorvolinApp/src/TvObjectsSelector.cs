using System.Collections.Generic;
using Common;

namespace LorvolinApp
{
    /// <summary>
    /// A linear list of TV devices searched by TV number. The lookups return the first match, or
    /// null when the TV was never added.
    /// </summary>
    public class TvObjectsSelector
    {
        List<TvDevice> _tvInitializers;
        public TvObjectsSelector()
        {
            _tvInitializers = new List<TvDevice>();
        }
        public void AddTvInitializer(TvDevice tvDevice)
        {
            // Duplicates are not rejected; a second device with the same TV number can never be
            // found by the lookups.
            _tvInitializers.Add(tvDevice);
        }

        public TvDevice GetTvDevice(TvNumber tv)
        {
            return _tvInitializers.Find(initializer => Equals(initializer.TvNumber, tv));
        }

        public bool Exists(TvNumber tv)
        {
            return _tvInitializers.Exists(device => Equals(device.TvNumber, tv));
        }
    }
}
