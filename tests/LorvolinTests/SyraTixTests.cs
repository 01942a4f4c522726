/*
 * Checks two SyraTix behaviours in isolation: a StatesReaderTimer that is stopped and restarted
 * while a read still runs, and a program zap through a connected TvConnector that must report
 * failure.
 */
using System;
using System.Net;
using System.Threading;
using Common;
using SyraTix;
using SyraTix.Controls;
using Tv;
using TvHttpClient;
using Xunit;

namespace LorvolinTests
{
    /// <summary>
    /// The polling timer and the zap that jobs 4 and 11 rest on, where the whole program cannot
    /// show them.
    /// </summary>
    public class SyraTixTests
    {
        [Fact]
        public void AReadLeftFromBeforeARestartDoesNotMakeReadsOverlap()
        {
            var reader = new StatesReaderTimer(TimeSpan.FromMilliseconds(100));
            var firstStarted = new ManualResetEventSlim();
            var release = new ManualResetEventSlim();
            // The first read blocks on release, so it is still running when Stop and the second
            // ReadCyclically are called.
            reader.ReadCyclically(token =>
            {
                firstStarted.Set();
                release.Wait();
            });
            Assert.True(firstStarted.Wait(5000));
            reader.Stop();

            int running = 0, most = 0;
            // running counts the new reads in flight and most records its peak; the lock only
            // guards the update of most.
            reader.ReadCyclically(token =>
            {
                var now = Interlocked.Increment(ref running);
                lock (reader)
                {
                    most = Math.Max(most, now);
                }
                Thread.Sleep(500);
                Interlocked.Decrement(ref running);
            });
            // The old read is released while a new one sleeps its 500 ms. If its end let another
            // 100 ms tick start a read, two new reads would run together and most would reach 2.
            Thread.Sleep(50);
            release.Set();
            Thread.Sleep(1000);
            reader.Stop();

            Assert.Equal(1, most);
        }

        [Fact]
        public void AZapWhoseDigitsTheTvRejectsFails()
        {
            var ip = IPAddress.Parse("127.0.0.3");
            using (var tv = new TvStandIn(ip, ProgramFixture.Mac) { IsOn = false })
            {
                var connector = new TvConnector(new IpEndpoint(ip), null, false, new TvNumber(2));
                connector.StartConnectCyclically();
                Assert.True(TestSupport.Eventually(() => connector.IsConnected));
                connector.Stop();

                Assert.False(new ProgramZapControl(connector, new TvHttpClientAsync()).ZapToProgram(42));
            }
        }
    }
}
