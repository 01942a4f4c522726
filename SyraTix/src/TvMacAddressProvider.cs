namespace SyraTix
{
    using System;
    using System.Diagnostics;
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Text.RegularExpressions;

    using log4net;

    /// <summary>
    /// Reads the MAC for an IP from the system ARP table by running an external command and parsing
    /// its output.
    /// </summary>
    public static class TvMacAddressProvider
    {
        private static readonly ILog Logger = LogManager.GetLogger("LorvolinApp");

        /// <summary>
        /// The get mac address for ip.
        /// </summary>
        /// <param name="tvIp">
        /// The tv ip.
        /// </param>
        /// <param name="mac">
        /// The mac.
        /// </param>
        /// <returns>
        /// The <see cref="bool"/>.
        /// </returns>
        public static bool GetMacAddressForIp(IPAddress tvIp, out PhysicalAddress mac)
        {
            mac = null;

            try
            {
                string result;
                string pattern;

                // On Unix the command runs through the shell named in SHELL and greps
                // /proc/net/arp for the address as a whole word; on other platforms arp -a is run.
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    // OSX und Linux
                    var linuxArp = $"cat /proc/net/arp | grep -wF {tvIp.ToString()}".Replace("\"", "\\\"");
                    var arpArg = $"-c \"{linuxArp}\"";
                    result = Bash(Environment.GetEnvironmentVariable("SHELL"), arpArg);

                    pattern = "(([a-f0-9]{2}:?){6})";
                }
                else
                {
                    // windows
                    result = Bash("arp", "-a " + tvIp);

                    pattern = @"[0-9a-fA-F]{2}(?:[-.:]?[0-9a-fA-F]{2}){5}";
                }

                var match = Regex.Matches(result, pattern, RegexOptions.IgnoreCase);
                // Zero or several matches both count as failure, so an ambiguous ARP table never
                // gives a MAC.
                if (match.Count != 1)
                {
                    Logger.Error($"Error reading the MAC address for IP {tvIp}. arp command returns {result}");
                    return false;
                }

                // PhysicalAddress.Parse takes upper-case hex separated by hyphens, for example
                // aa:bb:cc:dd:ee:ff becomes AA-BB-CC-DD-EE-FF.
                var p = match[0].Value.ToUpper().Replace(':', '-');
                Logger.Info($"Detected MAC {p} for IP {tvIp}, try parse now.");
                mac = PhysicalAddress.Parse(p);
                Logger.Info($"MAC {mac} find for IP {tvIp}");
                return true;
            }
            catch(Exception ex)
            {
                Logger.Error($"Could not get the MAC address for IP {tvIp}, ex:{ex.Message}"); 
                return false;
            }
        }

        /// <summary>
        /// The bash.
        /// </summary>
        /// <param name="fileName">
        /// The file name.
        /// </param>
        /// <param name="arguments">
        /// The arguments.
        /// </param>
        /// <returns>
        /// The <see cref="string"/>.
        /// </returns>
        private static string Bash(string fileName, string arguments)
        {
            using var arpProcess = new Process
                {
                    StartInfo = new ProcessStartInfo
                        {
                            FileName = fileName,
                            Arguments = arguments,
                            RedirectStandardOutput = true,
                            UseShellExecute = false,
                            CreateNoWindow = true
                      }
            };

            // The output is read only after exit, so a large output could fill the pipe before the
            // process ends.
            arpProcess.Start();
            arpProcess.WaitForExit();
            var output = arpProcess.StandardOutput.ReadToEnd();

            return output;
        }
    }
}
