using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Reflection;
using System.Threading;
using log4net;
using log4net.Config;

namespace IscAppConnectorHost
{
    public class IscAppLoader
    {
        static private readonly ILog Log = LogManager.GetLogger(MethodInfo.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Returns 1 if the command line, address, connection or app load fails, and 0 only once
        /// AppState reaches Exit. The connector port is fixed at 52162.
        /// </summary>
        public static int Main(string[] args)
        {
            // The log4net configuration file path comes from the "log4net.Config" app setting.
            XmlConfigurator.Configure(new FileInfo(ConfigurationManager.AppSettings["log4net.Config"]));
            Log.Info("Main(): pelrivik Smart Connect .NET ConnectorHost");

            // Log command line parameters
            var strParameterList = "";
            // Arguments are numbered from 1 in the log.
            for (var i = 1; i <= args.Length; i++)
            {
                strParameterList += "[" + i + "]  " + args[i - 1] + "  ";
            }
            Console.WriteLine(strParameterList);
            Log.Info("Main(): Parameters: " + strParameterList);

            //////////////////// CommandLineParser
            string sLibraryFilename = String.Empty, ipAddressConnectorApp = String.Empty;
            try
            {
                ParseCommandLine(args, ref sLibraryFilename, ref ipAddressConnectorApp);
            }
            catch (Exception e)
            {
                Log.Error("Main(): Failed to parse command line: " + e.Message);
                Console.WriteLine("Main(): Failed to parse command line: " + e.Message);
                return 1;
            }

            //////////////////// IP Address
            IPAddress ipAddress;
            if (!IPAddress.TryParse(ipAddressConnectorApp, out ipAddress))
            {
                var strErr = string.Format("Main(): Failed to parse IPAddress: {0}",ipAddressConnectorApp);
                Log.Error(strErr);
                return 1;
            }
            

            //////////////////// Initialising ConnectorHost
            IscAppConnectorHost ach;
            try
            {
                ach = new IscAppConnectorHost(ipAddress, 52162);
            }
            catch (Exception e)
            {
                Log.Fatal(e.Message);
                return 1;
            }

            //////////////////// loading IscApp
            try
            {
                ach.Load(sLibraryFilename);
            }
            catch (Exception e)
            {
                Log.Fatal("Main(): Failed to load app: " + e.Message);
                return 1;
            }
            Log.Info("Main(): App loaded successfully");

            //////////////////// blocking till AppState == Exit
            try
            {
                // The state is checked under the lock before each Wait, so an Exit that happens
                // before waiting is not missed.
                Monitor.Enter(ach.AppStateLocker);
                while (ach.AppState != AppState.Exit)
                {
                    Monitor.Wait(ach.AppStateLocker);
                }
            }
            finally
            {
                Monitor.Exit(ach.AppStateLocker);
            }
            
            return 0;
        }


        /// <summary>
        /// Parses the command line for the Dll location and the IP address of the connector app
        /// </summary>
        /// <param name="args">
        /// The Args Array. Args.Length must be between 1 and 3
        /// </param>
        /// <param name="sLibraryFilename">
        /// the library location will be available here after method call 
        /// (must point to an "Launcher.IscApp.dll"-File)
        /// </param>
        /// <param name="ipAddressConnectorApp">
        /// The IP address of the connector app is expected to be here after method call
        /// </param>
        /// <exception cref="ArgumentException">thrown if args are invalid</exception>
        private static void ParseCommandLine(string[] args, ref string sLibraryFilename, ref string ipAddressConnectorApp)
        {
            if (1 > args.Length || args.Length > 3)
                throw new ArgumentException("Expected one or two arguments, got " + args.Length);

            // Parse args
            sLibraryFilename = args[0];
            ipAddressConnectorApp = "127.0.0.1";
            if (args.Length >= 2)
            {
                // check for legacy ID
                if (!args[1].Contains("."))
                {
                    Log.WarnFormat("Obsolete logical KNX device ID '{0}' detected. Please omit it.", args[1]);
                    if (args.Length >= 3)
                    {
                        ipAddressConnectorApp = args[2];
                    }
                }
                else
                {
                    ipAddressConnectorApp = args[1];
                }
            }

            if (ipAddressConnectorApp == "127.0.0.1")
            {
                Log.Info("IpAddressConnectorApp not specified, set to 127.0.0.1");
            }
        }
    }
}
