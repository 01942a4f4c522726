/*
 * Turns a configured address string into an IPAddress. A literal address is parsed first, and only
 * a string that does not parse is resolved through DNS. The _errorLogged flag links the two paths:
 * any successful parse or lookup clears it, and a failed lookup sets it.
 */
using System;
using System.Linq;
using System.Net;
using Common;
using ErrorInformationHandler;

namespace SyraTix
{
    public class DeviceConfigurationReader
    {
        private static readonly log4net.ILog Logger = log4net.LogManager.GetLogger("LorvolinApp");

        /// <summary>
        /// Per instance, so each reader tracks its own failure run.
        /// </summary>
        bool _errorLogged = false;
        public IPAddress GetIpAddress(string value, TvNumber tvNumber)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            try
            {
                IPAddress ipAddress;

                if (IPAddress.TryParse(value, out ipAddress))
                {
                    // The unspecified IPv4 address counts as not configured; this return leaves
                    // _errorLogged unchanged.
                    if (ipAddress.ToString() == "0.0.0.0")
                    {
                        return null;
                    }

                    _errorLogged = false;
                    return ipAddress;
                }
            }
            catch (Exception)
            {
                return null;
            }

            try
            {
                var hostEntry = Dns.GetHostEntry(value);
                _errorLogged = false;
                // Takes whichever address DNS lists first; an empty list gives null.
                return hostEntry.AddressList.FirstOrDefault();
            }
            catch (Exception ex)
            {
                // Logs and raises the error only once per failure run; any success clears the flag
                // so the next failure is reported again.
                if (!_errorLogged)
                {
                    Logger.ErrorFormat("Could not get IP address, ex:{0}", ex.Message);
                    ErrorPublisher.Raise(this, ErrorInformationHandler.ErrorCodes.TvIpConfig, tvNumber);
                    _errorLogged = true;
                }
                return null;
            }


        }
    }
}
