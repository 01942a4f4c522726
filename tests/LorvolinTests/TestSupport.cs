/*
 * Shared helpers for the tests: paths to the build output of other projects in the repository,
 * connector settings read from the repository's connector.json, polling until a condition holds,
 * and queries over the writes a KnxConnector recorded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using Connector;
using Newtonsoft.Json;
using Xunit;

// The connector stand-in owns the fixed UDP port 52162, so the collections run one after another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LorvolinTests
{
    internal static class TestSupport
    {
        /// <summary>
        /// The build's configuration folder, e.g. bin/Debug/net10.0, as it stands below every project.
        /// </summary>
        private static readonly string OutputFolder = Path.GetRelativePath(ProjectFolder("tests/LorvolinTests"), AppContext.BaseDirectory);

        public static string RepositoryRoot
        {
            // The output folder sits five levels below the root: tests, LorvolinTests, bin, Debug
            // and the framework folder.
            get { return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../..")); }
        }

        public static string ProjectFolder(string project)
        {
            return Path.Combine(RepositoryRoot, project);
        }

        public static string OutputOf(string project)
        {
            return Path.Combine(ProjectFolder(project), OutputFolder);
        }

        /// <summary>
        /// The settings file the README starts the connector stand-in with.
        /// </summary>
        public static ConnectorSettings ReadmeSettings()
        {
            var settings = JsonConvert.DeserializeObject<ConnectorSettings>(File.ReadAllText(ProjectFolder("stubs/Connector/connector.json")));
            // Each call gets a fresh folder under the temp path, so no run reads configuration
            // left by another; the trailing slash stays part of the path.
            settings.ConfigRootPath = Path.Combine(Path.GetTempPath(), "lorvolin-tests-" + Guid.NewGuid().ToString("N")) + "/";
            return settings;
        }

        /// <summary>
        /// Polls every 50 ms and returns false only when the condition is still false after the
        /// deadline has passed. A condition that turns true during the last sleep still counts,
        /// because it is checked before the deadline.
        /// </summary>
        public static bool Eventually(Func<bool> condition, double seconds = 10)
        {
            var end = DateTime.UtcNow.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.UtcNow > end)
                {
                    return false;
                }
                Thread.Sleep(50);
            }
            return true;
        }

        /// <summary>
        /// The last value written to the bus object, or null.
        /// </summary>
        public static object Latest(this KnxConnector connector, uint co)
        {
            // Writes are searched in the order recorded and the last match wins; with no match the
            // result is null.
            return connector.Writes.Where(write => write.Key == co).Select(write => write.Value).LastOrDefault();
        }

        public static void AssertLatest(this KnxConnector connector, uint co, object expected, double seconds = 10)
        {
            // Both sides are normalized, so an expected int matches a written uint or byte of the
            // same number; the failure message shows the raw last value.
            Assert.True(Eventually(() => Equals(Normalize(connector.Latest(co)), Normalize(expected)), seconds),
                string.Format("CO {0}: expected {1}, last written {2}", co, expected, connector.Latest(co)));
        }

        public static List<object> WritesTo(this KnxConnector connector, uint co)
        {
            return connector.Writes.Where(write => write.Key == co).Select(write => write.Value).ToList();
        }

        private static object Normalize(object value)
        {
            // int, uint and byte become long; other types, such as short or double, are compared
            // as they are.
            return value is int || value is uint || value is byte ? Convert.ToInt64(value) : value;
        }
    }
}
