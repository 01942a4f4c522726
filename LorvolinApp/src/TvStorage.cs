/*
 * Persists one TV's MAC address as raw bytes in a file named mac_ plus the TV number under a root
 * path, and reads it back. Read failures of any kind, including a missing file, give
 * PhysicalAddress.None rather than an exception, and write failures are only logged. A lock on the
 * path string serializes reads and writes made through the same instance.
 */
using System;
using System.IO;
using System.Net.NetworkInformation;
using Common;
using log4net;
using SyraTix;

namespace LorvolinApp
{
    /// <summary>
    /// Keep TV configuration persistence in this class
    /// </summary>
    public class TvStorage
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");

        private readonly string _configFile;

        private static string FileNamePrefix = "mac_";

        public TvStorage(string rootPath, uint tvNumber)
        {
            // For example, root R and number 2 give the file mac_2 in R.
            _configFile = Path.Combine(rootPath, string.Format("{0}{1}", FileNamePrefix, tvNumber));
        }

        public void PersistTvMacAddress(PhysicalAddress mac)
        {
            lock (_configFile)
            {
                var rawValue = mac.GetAddressBytes();
                try
                {
                    // FileMode.Create truncates any earlier file, so it holds exactly the bytes of
                    // the latest MAC.
                    using (FileStream fileStream = new FileStream(_configFile, FileMode.Create, FileAccess.Write))
                    {
                        fileStream.Write(rawValue, 0, rawValue.Length);
                    }
                }
                catch (Exception ex)
                {
                    // Failures are logged and swallowed, so the caller carries on with its own
                    // copy of the MAC.
                    Logger.Error(string.Format("Save {0} to file {1} failed. Exception: {2}", mac, _configFile, ex.Message));
                }
            }
        }

        public PhysicalAddress GetPersistedMacAddress()
        {
            byte[] read;
            lock (_configFile)
            {
                if (!File.Exists(_configFile))
                {
                    Logger.Warn(string.Format("File {0} not yet exists.", _configFile));
                    return PhysicalAddress.None;
                }

                try
                {
                    using (FileStream stream = new FileStream(_configFile, FileMode.Open, FileAccess.Read))
                    {
                        read = new byte[stream.Length];
                        var len = (int)stream.Length;
                        var pos = 0;
                        // Stream.Read may return fewer bytes than asked for, so this loops until
                        // the file length is read or a read returns 0.
                        while (len > 0)
                        {
                            int n = stream.Read(read, pos, len);
                            if (n == 0)
                            {
                                break; // should not happen() for normal streams (not for network streams)
                            }
                            pos += n;
                            len -= n;
                        }
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(string.Format("Read file {0} failed. Exception: {1}", _configFile, ex.Message));
                    return PhysicalAddress.None;
                }                
            }

            // A short read leaves trailing zero bytes in the buffer, and these still go into the
            // address.
            try
            {
                return new PhysicalAddress(read);
            }
            catch (Exception ex)
            {
                Logger.Error(string.Format("Failed to create PhysicalAddress (MAC) from raw value. Exception {0}", ex.Message));
                return PhysicalAddress.None;
            }
        }
    }
}
