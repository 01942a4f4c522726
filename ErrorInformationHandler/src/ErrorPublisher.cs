/*
 * Sends an error code and TV number to the subscribers of one static event.
 */
using System;

namespace ErrorInformationHandler
{
    public static class ErrorPublisher
    {
        /// <summary>
        /// The empty delegate lets Raise run when nothing subscribes.
        /// </summary>
        public static event EventHandler WriteErrorEventHandler = delegate { };
        public static void Raise(object sender, ErrorCodes errorCode, uint tvNumber)
        {
            WriteErrorEventHandler(sender, new InfoEventArg {ErrorCode = errorCode, TvNumber = tvNumber});
        }
    }
}
