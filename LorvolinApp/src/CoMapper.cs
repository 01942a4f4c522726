/*
 * Packs a TV index and an AppCos value into one id as value + 100 × index and splits it back; for
 * example, value 5 on index 2 gives 205, and (205 − 1) / 100 = 2, 205 % 100 = 5.
 */
using Common;
using log4net;

namespace LorvolinApp
{
    public class CoMapper
    {
        private static readonly uint CoOffset = 100;

        public static uint GetCoIdForTv(AppCos appCo, TvNumber tv)
        {
            return (uint)appCo + CoOffset * tv.Index;
        }

        public static uint GetTvIndex(uint coId)
        {
            return (coId - 1) / CoOffset;
        }

        public static TvNumber GetTvNumber(uint coId)
        {
            return new TvNumber((coId - 1)/CoOffset);
        }

        public static AppCos GetAppCo(uint coId)
        {
            return (AppCos)(coId % CoOffset);
        }
    }
}
