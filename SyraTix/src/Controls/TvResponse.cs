/*
 * Five ITvResponse outcomes of a TV control request, and only TvResponse reports IsSuccess as true
 * and returns the value it was given. CommunicationProblem and TvOff report failure but still
 * return a fallback value passed to their constructors. InvalidTvResponse and UnsupportedCommand
 * hold no value, and their GetResult throws NotImplementedException. A caller should therefore ask
 * for a result only from the first three kinds.
 */
using System;

namespace SyraTix.Controls
{
    /// <summary>
    /// Class that represents an successfull tv response via http control.
    /// </summary>
    public class TvResponse : ITvResponse
    {
        private readonly object _result;
        public TvResponse(object result)
        {
            this._result = result;
        }

        public bool IsSuccess()
        {
            return true;
        }

        public object GetResult()
        {
            return this._result;
        }
    }

    public class CommunicationProblem : ITvResponse
    {
        private readonly object _fallbackValue;

        public CommunicationProblem(object fallbackValue)
        {
            this._fallbackValue = fallbackValue;
        }

        public bool IsSuccess()
        {
            return false;
        }

        public object GetResult()
        {
            return this._fallbackValue;
        }
    }

    public class InvalidTvResponse : ITvResponse
    {
        public bool IsSuccess()
        {
            return false;
        }

        public object GetResult()
        {
            throw new NotImplementedException();
        }
    }

    public class UnsupportedCommand : ITvResponse
    {
        public bool IsSuccess()
        {
            return false;
        }

        public object GetResult()
        {
            throw new NotImplementedException();
        }
    }

    /// <summary>
    /// TvOff behaves exactly like CommunicationProblem; only its type tells a switched-off TV apart
    /// from a failed exchange.
    /// </summary>
    public class TvOff : ITvResponse
    {
        private readonly object _fallbackValue;

        public TvOff(object fallbackValue)
        {
            this._fallbackValue = fallbackValue;
        }

        public bool IsSuccess()
        {
            return false;
        }

        public object GetResult()
        {
            return this._fallbackValue;
        }
    }
}
