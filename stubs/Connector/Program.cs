// Console front of the KNX connector stand-in (see KnxConnector.cs).
using System;
using System.IO;
using System.Threading;
using Newtonsoft.Json;

namespace Connector
{
    public static class Program
    {
        /// <summary>
        /// connector [settings file, default connector.json]; each stdin line "co value" goes to the
        /// host as a bus value, "exit" asks the host to exit. Ends when the host says GoodBye.
        /// </summary>
        public static int Main(string[] args)
        {
            var settingsFile = args.Length > 0 ? args[0] : "connector.json";
            var settings = JsonConvert.DeserializeObject<ConnectorSettings>(File.ReadAllText(settingsFile));
            using (var connector = new KnxConnector(settings))
            {
                Console.WriteLine("Connector on 127.0.0.1:{0}, waiting for the host", KnxConnector.Port);
                new Thread(() =>
                {
                    string line;
                    while ((line = Console.ReadLine()) != null)
                    {
                        try
                        {
                            if (line.Trim() == "exit")
                            {
                                connector.RequestExit();
                            }
                            else if (line.Trim() != "")
                            {
                                connector.SendValue(line);
                            }
                        }
                        catch (Exception e)
                        {
                            Console.WriteLine("Not sent: {0}", e.Message);
                        }
                    }
                }) {IsBackground = true}.Start();
                connector.GoodBye.Wait();
            }
            return 0;
        }
    }
}
