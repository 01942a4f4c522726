/*
 * Carries the error code and TV number that ErrorPublisher.Raise sends.
 */
using System;

namespace ErrorInformationHandler
{
    public class InfoEventArg : EventArgs
    {
        public ErrorCodes ErrorCode { get; set; }
        public uint TvNumber { get; set; }
    }
}
