// Console front of the TV stand-in (see TvStandIn.cs).
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;

namespace Tv
{
    public static class Program
    {
        /// <summary>
        /// tv &lt;ip&gt; &lt;mac&gt;, for example: tv 127.0.0.2 02-00-00-00-00-02. Runs until stopped.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length != 2)
            {
                Console.WriteLine("Usage: Tv <ip> <mac>");
                return 1;
            }
            using (new TvStandIn(IPAddress.Parse(args[0]), PhysicalAddress.Parse(args[1])))
            {
                Console.WriteLine("TV on {0}:55000 (Wake-on-LAN on port 9) with MAC {1}, switched on", args[0], args[1]);
                Thread.Sleep(Timeout.Infinite);
            }
            return 0;
        }
    }
}
