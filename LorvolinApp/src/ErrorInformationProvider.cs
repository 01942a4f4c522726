using System.Collections.Generic;
using Common;
using ErrorInformationHandler;

namespace LorvolinApp
{
    /// <summary>
    /// Holds the last error string per TV. Every TV starts with ErrorCodes.Non, so the lookups
    /// below never miss for a TV returned by TvNumber.All().
    /// </summary>
    public class ErrorInformationProvider
    {
        private readonly Dictionary<TvNumber, string> _tvIndexToCurrentErrorMap;

        public ErrorInformationProvider()
        {
            _tvIndexToCurrentErrorMap = new Dictionary<TvNumber, string>();
            InitIndexToCurrentError();
        }

        private void InitIndexToCurrentError()
        {
            foreach (var tv in TvNumber.All())
            {
                _tvIndexToCurrentErrorMap.Add(tv, ErrorCodes.Non.ToString());
            }
        }

        public bool IsCommunicationError(TvNumber tv)
        {
            // The match is a substring test, so it also matches the "code:name" form written by
            // SetError.
            return _tvIndexToCurrentErrorMap[tv].Contains(ErrorCodes.TvComm.ToString());
        }

        public string GetCurrentError(TvNumber tv)
        {
            return _tvIndexToCurrentErrorMap[tv];
        }

        public bool IsLastErrorTvCommError(TvNumber tv)
        {
            if (_tvIndexToCurrentErrorMap[tv].Contains(ErrorCodes.TvComm.ToString()))
            {
                return true;
            }

            return false;
        }

        public void SetCurrentError(string newError, TvNumber tv)
        {
            _tvIndexToCurrentErrorMap[tv] = newError;
        }

        public bool IsIpConfigError(TvNumber tv)
        {
            // TvIpConfig is treated as an IP configuration error; SetError uses it to keep
            // that error from being replaced.
            if (_tvIndexToCurrentErrorMap[tv].Contains(ErrorCodes.TvIpConfig.ToString()))
            {
                return true;
            }
            return false;
        }
    }
}
