/*
 * Wraps the host's write delegate with a per-id cache, so a value is sent only when it differs
 * from the last one sent for that id. A write to the id equal to AppCos.LastError whose text
 * contains Non is dropped before the cache is consulted.
 */
using System;
using System.Collections.Generic;
using Common;
using log4net;

namespace LorvolinApp
{
    public class ValueToKnxWriter
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");
        private static readonly bool isDebugEnabled = Logger.IsDebugEnabled;

        private readonly Action<UInt32, object> _writeValueToKnxFct;

        /// <summary>
        /// Holds the last value sent per id; the first write for an id always goes out.
        /// </summary>
        private readonly Dictionary<UInt32, object> _coId2ValueMap = new Dictionary<uint, object>();
        public ValueToKnxWriter(Action<UInt32, object> writeValueToKnxFct)
        {
            _writeValueToKnxFct = writeValueToKnxFct;
        }

        public void WriteValueToKnx(UInt32 coId, object newValue)
        {
            if (coId == (uint)AppCos.LastError && newValue.ToString().Contains("Non"))
            {
                return;
            }

            object currentValue;
            if (_coId2ValueMap.TryGetValue(coId, out currentValue))
            {
                // A type change is logged as fatal but does not stop the comparison or the write.
                if (!Equals(currentValue.GetType(), newValue.GetType()))
                {
                    Logger.FatalFormat("writing to CO# {0}, current val = {1}, type = {2} with new val {3}, type {4}",
                        coId, currentValue, currentValue.GetType(),
                        newValue, newValue.GetType());
                }

                // For example, a cached true followed by a new true skips the write, while true
                // followed by false sends false and caches it.
                if (Equals(currentValue, newValue))
                {
                    if (isDebugEnabled)
                    {
                        Logger.Debug(string.Format("Do not write (not changed) {0}/{1}-{2} - {3}", coId, CoMapper.GetTvNumber(coId), CoMapper.GetAppCo(coId), newValue));
                    }
                    return;
                }
            }

            // The cache is updated only after the delegate has run, so if the delegate throws, the
            // same value is retried on the next call.
            Logger.Info(string.Format("Write {0}/{1}-{2} - {3}", coId, CoMapper.GetTvNumber(coId), CoMapper.GetAppCo(coId), newValue));
            _writeValueToKnxFct.Invoke(coId, newValue);
            _coId2ValueMap[coId] = newValue;
        }
    }
}
