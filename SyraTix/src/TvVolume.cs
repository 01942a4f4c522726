/*
 * Holds a TV volume as a percentage from 0 to 100, either given directly or converted from a KNX
 * value on a 0 to 255 scale.
 */
using System;

namespace SyraTix
{
    public class TvVolume
    {
        public readonly byte Value;

        public TvVolume(byte volume)
        {
            if (volume > 100)
            {
                throw new ArgumentOutOfRangeException("volume", volume, "volume must be less 101");
            }

            this.Value = volume;
        }

        public TvVolume(KnxVolume knxVolume)
        {
            // Without this case, 1 would round down to 0: 1 / 255 × 100 is about 0.39, plus 0.5
            // truncates to 0.
            if (knxVolume.Value == 1)
            {
                // exception: onVolume=1 instead of 0!
                Value = 1;
                return;
            }

            // Adding 0.5 before the cast rounds to the nearest whole number: 128 gives 50.196 +
            // 0.5, which becomes 50, and 255 gives 100.
            var d = knxVolume.Value / 255D * 100D;
            this.Value = (byte)(d + 0.5);
        }

        public override string ToString()
        {
            return $"{this.Value}%";
        }
    }
}
