/*
 * Holds a KNX volume byte, converts a 0–100 TV volume to the 0–255 range and adjusts it with
 * saturating steps.
 */
using System;

namespace SyraTix
{
    public class KnxVolume
    {
        public byte Value { get; private set; }

        public KnxVolume(byte value)
        {
            Value = value;
        }

        public KnxVolume(TvVolume tvVolume)
        {
            // Scales percent to bytes and rounds half up: 50 gives 127.5 and then 128.
            var knxValue = tvVolume.Value * 255 / 100D;
            Value = (byte)(knxValue + 0.5);
        }

        public KnxVolume Increase(byte delta)
        {
            // Adds in int and caps at 255, so 250 plus 10 gives 255; returns this for chaining.
            Value = (byte)Math.Min(Value + delta, byte.MaxValue);
            return this;
        }


        public KnxVolume Decrease(byte delta)
        {
            // Subtracts in int and floors at 0, so 5 minus 10 gives 0 instead of wrapping.
            Value = (byte)Math.Max(Value - delta, 0);
            return this;
        }

        public override string ToString()
        {
            return string.Format("{0} (0x{0:x2})", Value);
        }
    }
}
