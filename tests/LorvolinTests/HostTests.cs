/*
 * Tests the host program from two sides. It runs as a separate dotnet process against the built
 * app, where the tests check its console output and exit code. It also runs in process through
 * ConvertingHost, which calls the host's own request parsing and write building to check
 * conversion by each object's DPT. Both sides talk to the one KnxConnector that the fixture
 * creates for the class, so writes from one test stay in its Writes for the rest. Exit codes
 * tested are 0 after the connector asks the host to exit, and 1 for a bad command line or app.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net;
using System.Text;
using Connector;
using IIscAppLoaderInterfaces;
using IscAppConnectorHost;
using IscAppConnectorHost.Messages;
using Xunit;

namespace LorvolinTests
{
    /// <summary>
    /// The connector stand-in with no TV configured and one test object per DPT (40 and up).
    /// </summary>
    public class ConnectorFixture : IDisposable
    {
        /// <summary>
        /// Shared by every test of HostTests through IClassFixture, and disposed once after the
        /// last of them.
        /// </summary>
        public readonly KnxConnector Connector;

        public ConnectorFixture()
        {
            var settings = TestSupport.ReadmeSettings();
            // With no IP parameters the settings carry no TV, so these tests need only the bus
            // side.
            settings.IpParameters.Clear();
            // Object 60 has no entry here, which is how the tests reach the unknown-object errors;
            // 56 is the object the write test expects NotSupportedException for.
            settings.Dpts = new Dictionary<uint, string>
            {
                {40, "1.001"}, {41, "2.001"}, {42, "3.007"}, {43, "5.001"}, {44, "6.010"}, {45, "7.001"}, {46, "8.001"},
                {47, "9.001"}, {48, "10.001"}, {49, "11.001"}, {50, "12.001"}, {51, "13.001"}, {52, "16.000"},
                {53, "18.001"}, {54, "26.001"}, {55, "232.600"}, {56, "4.001"}
            };
            Connector = new KnxConnector(settings);
        }

        public void Dispose()
        {
            Connector.Dispose();
        }
    }

    /// <summary>
    /// Opens the host's conversion by DPT, over a real UdpConnection to the connector stand-in.
    /// </summary>
    internal class ConvertingHost : global::IscAppConnectorHost.IscAppConnectorHost
    {
        public ConvertingHost() : base(new UdpConnection(IPAddress.Loopback, KnxConnector.Port))
        {
        }

        /// <summary>
        /// Builds the OnValueReceived request as the connector would send it, with the object
        /// number as a DWord parameter followed by the typed value, and returns only the converted
        /// value from the parsed pair.
        /// </summary>
        public object Decode(uint co, string type, object value)
        {
            return ParseOnValueReceivedRequest(new Request
            {
                Method = "OnValueReceived",
                ParameterList = new[] {new Parameter {Type = "DWord", Value = (long)co}, new Parameter {Type = type, Value = value}}
            }).Item2;
        }

        /// <summary>
        /// Returns the second parameter of the request the host would send for this write, whose
        /// Type and Value the tests compare.
        /// </summary>
        public Parameter Encode(uint co, object value)
        {
            return GetRequestForWriteValue(co, value).ParameterList[1];
        }
    }

    public class HostTests : IClassFixture<ConnectorFixture>
    {
        private readonly KnxConnector _connector;

        public HostTests(ConnectorFixture fixture)
        {
            _connector = fixture.Connector;
        }

        /// <summary>
        /// Both streams go into one buffer under a lock, because the data events arrive on other
        /// threads. The asynchronous reads can only begin after Start, and the caller disposes the
        /// returned process.
        /// </summary>
        private static Process StartHost(StringBuilder output, params string[] args)
        {
            var start = new ProcessStartInfo("dotnet")
            {
                WorkingDirectory = TestSupport.OutputOf("IscAppConnectorHost"),
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            start.ArgumentList.Add("IscAppConnectorHost.dll");
            foreach (var arg in args)
            {
                start.ArgumentList.Add(arg);
            }
            var host = new Process {StartInfo = start};
            host.OutputDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            host.ErrorDataReceived += (sender, line) => { lock (output) output.AppendLine(line.Data); };
            host.Start();
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            return host;
        }

        private static string Text(StringBuilder output)
        {
            // Reads under the same lock the handlers append under, so the text is read
            // consistently while lines are still arriving.
            lock (output) return output.ToString();
        }

        [Fact]
        public void HostHandshakesRunsTheAppAndEndsWithZeroOnExit()
        {
            var output = new StringBuilder();
            var appDll = System.IO.Path.Combine(TestSupport.OutputOf("LorvolinApp"), "LorvolinApp.dll");
            using (var host = StartHost(output, appDll, "127.0.0.1"))
            {
                // Waits up to 20 seconds for the app's running line and passes the whole output as
                // the failure message, so a failed start shows what the host printed.
                Assert.True(TestSupport.Eventually(() => Text(output).Contains("LorvolinApp running."), 20), Text(output));
                Assert.Contains("Initializing done.", Text(output));

                // Exit is requested only once the app runs; the host must then leave within 20
                // seconds with code 0, and the connector's GoodBye must already be completed.
                _connector.RequestExit();

                Assert.True(host.WaitForExit(20000), Text(output));
                Assert.Equal(0, host.ExitCode);
                Assert.True(_connector.GoodBye.IsCompleted);
                Assert.Contains("Lorvolin App exit!", Text(output));
            }
        }

        [Theory]
        [InlineData(new string[0], "Failed to parse command line")]
        [InlineData(new[] {"LorvolinApp.dll", "127.0.0.999"}, "Failed to parse IPAddress")]
        [InlineData(new[] {"NoSuchApp.dll"}, "Failed to load app")]
        public void BadCommandLineOrAppEndsWithOne(string[] args, string message)
        {
            var output = new StringBuilder();
            using (var host = StartHost(output, args))
            {
                Assert.True(host.WaitForExit(20000));
                // After the timed wait, the untimed WaitForExit also waits for the redirected
                // streams to reach their end, so the output checked below holds every line the
                // host wrote.
                host.WaitForExit();
                Assert.Equal(1, host.ExitCode);
                Assert.Contains(message, Text(output));
            }
        }

        [Fact]
        public void ReceivedValuesAreDecodedByTheObjectsDpt()
        {
            using (var host = new ConvertingHost())
            {
                // Worked bits: 3 sets both flags of 2.001; 0x0B is the control bit 0x08 plus step
                // code 3; 251 as a signed byte is 251 - 256 = -5; 0x81 and 0xC5 keep scene numbers
                // 1 and 5 in their low six bits.
                Assert.Equal(true, host.Decode(40, "Boolean", true));
                var control = Assert.IsType<DptControl>(host.Decode(41, "Byte", 3L));
                Assert.True(control.Cn && control.St);
                var dimming = Assert.IsType<DptControlDimmingBlinds>(host.Decode(42, "Byte", 0x0BL));
                Assert.True(dimming.C);
                Assert.Equal(3, dimming.StepCode);
                Assert.Equal((byte)200, host.Decode(43, "Byte", 200L));
                Assert.Equal((sbyte)-5, host.Decode(44, "Byte", 251L));
                var scene = Assert.IsType<DptSceneControl>(host.Decode(53, "Byte", 0x81L));
                Assert.True(scene.Learn);
                Assert.Equal(1, scene.SceneNumber);
                var info = Assert.IsType<DptSceneInfo>(host.Decode(54, "Byte", 0xC5L));
                Assert.True(info.Activated);
                Assert.Equal(5, info.SceneNumber);
                // The same number 65535 decodes by DPT: as a ushort for 7.001, as the 16-bit
                // signed -1 for 8.001, and unchanged as an int for 13.001.
                Assert.Equal((ushort)65535, host.Decode(45, "Word", 65535L));
                Assert.Equal((short)-1, host.Decode(46, "Long", 65535L));
                Assert.Equal(65535, host.Decode(51, "Long", 65535L));
                // Float values come either as a number or as the text NaN.
                Assert.Equal(double.NaN, host.Decode(47, "Float", "NaN"));
                Assert.Equal(21.5, host.Decode(47, "Float", 21.5));
                Assert.Equal(70000u, host.Decode(50, "DWord", 70000L));
                // 0x00FF8000 splits into its three low bytes from the top: 0xFF = 255 red, 0x80 =
                // 128 green and 0x00 blue.
                var colour = Assert.IsType<DptColourRGB>(host.Decode(55, "DWord", 0x00FF8000L));
                Assert.Equal(new byte[] {255, 128, 0}, new[] {colour.R, colour.G, colour.B});
                Assert.Equal(new DateTime(2026, 12, 14, 8, 30, 0), host.Decode(49, "DateTime", "2026-12-14T08:30:00"));
                // The time text is hours:minutes:seconds followed by a day number, here 3 for
                // Wednesday.
                var time = Assert.IsType<DptTimeOfDay>(host.Decode(48, "TimeOfDay", "13:05:09 3"));
                Assert.Equal(new byte[] {13, 5, 9}, new[] {time.Hour, time.Minute, time.Second});
                Assert.Equal(IIscAppLoaderInterfaces.DayOfWeek.Wednesday, time.DayOfWeek);
                Assert.Equal("hello", host.Decode(52, "String", "hello"));
            }
        }

        [Fact]
        public void BadReceivedValuesAreRefused()
        {
            using (var host = new ConvertingHost())
            {
                // Each bad input expects its own exception. A missing seconds field or a day of 8
                // gives ArgumentException, and a non-digit gives FormatException. A text for a
                // Boolean gives InvalidCastException, and 256 overflows a byte.
                Assert.Throws<ArgumentException>(() => host.Decode(48, "TimeOfDay", "13:05 3"));
                Assert.Throws<ArgumentException>(() => host.Decode(48, "TimeOfDay", "13:05:09 8"));
                Assert.Throws<FormatException>(() => host.Decode(48, "TimeOfDay", "1x:05:09 3"));
                Assert.Throws<InvalidCastException>(() => host.Decode(40, "Boolean", "true"));
                Assert.Throws<OverflowException>(() => host.Decode(43, "Byte", 256L));
                // Assert.Throws matches the exact type, so an unknown wire type must raise a plain
                // Exception; object 60 has no DPT and raises ArgumentException.
                Assert.Throws<Exception>(() => host.Decode(40, "Bits", 1L));
                Assert.Throws<ArgumentException>(() => host.Decode(60, "Byte", 1L));
            }
        }

        [Fact]
        public void WritesAreConvertedByTheObjectsDpt()
        {
            using (var host = new ConvertingHost())
            {
                // Writes accept text or typed values and convert them to the wire type of the
                // object's DPT: "True" becomes a Boolean, "70000" a uint DWord, and -5 its byte
                // pattern 251.
                var fromText = host.Encode(40, "True");
                Assert.Equal(("Boolean", (object)true), (fromText.Type, fromText.Value));
                var number = host.Encode(50, "70000");
                Assert.Equal(("DWord", (object)70000u), (number.Type, number.Value));
                var signed = host.Encode(44, -5);
                Assert.Equal(("Byte", (object)(byte)251), (signed.Type, signed.Value));
                // The colour packs back into 0x00FF8000, and the time into the same text form the
                // decode test reads.
                var colour = host.Encode(55, new DptColourRGB(255, 128, 0));
                Assert.Equal(("DWord", (object)0x00FF8000u), (colour.Type, colour.Value));
                var time = host.Encode(48, new DptTimeOfDay(13, 5, 9, IIscAppLoaderInterfaces.DayOfWeek.Wednesday));
                Assert.Equal(("TimeOfDay", (object)"13:05:09 3"), (time.Type, time.Value));

                // Object 56 (DPT 4.001) has no write conversion, and object 60 has none at all.
                Assert.Throws<NotSupportedException>(() => host.Encode(56, "A"));
                Assert.Throws<ArgumentException>(() => host.Encode(60, true));
            }
        }

        [Fact]
        public void AWriteTheConnectorRejectsThrows()
        {
            using (var host = new ConvertingHost())
            {
                // The 14-character text is accepted. With 15 characters the connector answers
                // ValueOutOfRange, which the host raises as ArgumentOutOfRangeException carrying
                // that name.
                host.WriteValue(52, "fourteen chars");
                var rejected = Assert.Throws<ArgumentOutOfRangeException>(() => host.WriteValue(52, "fifteen chars!!"));
                Assert.Contains(NativeHostWriteValueResponse.ValueOutOfRange.ToString(), rejected.Message);
                // The refused write never reaches the connector's record, so the latest value for
                // 52 stays the accepted one.
                Assert.Equal("fourteen chars", _connector.Latest(52));
            }
        }
    }
}
