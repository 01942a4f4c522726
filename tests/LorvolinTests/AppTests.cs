using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Connector;
using ErrorInformationHandler;
using IscAppConnectorHost;
using LorvolinApp;
using Tv;
using Xunit;

namespace LorvolinTests
{
    /// <summary>
    /// The whole program as a user starts it: the connector stand-in with the README's settings,
    /// TV 1 on 127.0.0.2 by address with its MAC persisted, TV 2 by the host name localhost
    /// (127.0.0.1), TV 3 at 0.0.0.0 and TV 4 with an empty host name, both not configured; then
    /// the host's Main with LorvolinApp.dll.
    /// </summary>
    public class ProgramFixture : IDisposable
    {
        public static readonly PhysicalAddress Mac = PhysicalAddress.Parse("02-00-00-00-00-02");
        public readonly KnxConnector Connector;
        public readonly TvStandIn Tv;
        public readonly TvStandIn NamedTv;
        private readonly Task<int> _main;

        public ProgramFixture()
        {
            // The stand-ins share this process's thread pool with the program's blocking timers.
            ThreadPool.SetMinThreads(64, 64);
            Environment.SetEnvironmentVariable("WAKE_ON_LAN_ADDRESS", "127.0.0.2");
            Tv = new TvStandIn(IPAddress.Parse("127.0.0.2"), Mac);
            NamedTv = new TvStandIn(IPAddress.Loopback, PhysicalAddress.Parse("02-00-00-00-00-01"));

            var settings = TestSupport.ReadmeSettings();
            settings.NumberParameters[1] = 0x50000000; // TVs 2 and 4 by host name
            settings.IpParameters[1] = "127.0.0.2";
            settings.IpParameters[3] = "0.0.0.0";
            settings.TextParameters[22] = "localhost";
            settings.TextParameters[24] = "";
            // Created before Main, so the connector's port is bound and its config root exists by
            // the time the host starts.
            Connector = new KnxConnector(settings);
            // Index 0 is TV 1, so TV 1 is the only TV that starts with a known MAC.
            new TvStorage(settings.ConfigRootPath, 0).PersistTvMacAddress(Mac);

            // LongRunning gives Main a thread of its own, because it keeps running until the
            // connector's Exit request, which Dispose sends.
            _main = Task.Factory.StartNew(() => IscAppLoader.Main(new[] {Path.Combine(AppContext.BaseDirectory, "LorvolinApp.dll")}), TaskCreationOptions.LongRunning);
            // Before any test runs, checks that the program has written true to object 11, TV 1's
            // power state.
            Connector.AssertLatest(11, true, 20);
        }

        public void Dispose()
        {
            // Exit comes first so Main can return. The wait is bounded at 20 s so a stuck program
            // cannot hang the run. Only after that are the sockets closed.
            Connector.RequestExit();
            _main.Wait(TimeSpan.FromSeconds(20));
            Connector.Dispose();
            Tv.Dispose();
            NamedTv.Dispose();
        }
    }

    [CollectionDefinition("Program")]
    public class ProgramCollection : ICollectionFixture<ProgramFixture>
    {
    }

    /// <summary>
    /// Jobs 2 to 17 through the host, the app, UdpConnection and the two stand-ins. Bus object
    /// numbers are those of TV 1 (app object + 0); TV 2's are app object + 100.
    /// </summary>
    [Collection("Program")]
    public class AppTests
    {
        private readonly KnxConnector _bus;
        private readonly TvStandIn _tv;
        private readonly TvStandIn _namedTv;

        /// <summary>
        /// xUnit builds a new instance for each test, so this reset runs before every test.
        /// </summary>
        public AppTests(ProgramFixture program)
        {
            _bus = program.Connector;
            _tv = program.Tv;
            _namedTv = program.NamedTv;
            // Every test starts from a TV that is on at 20 %, unmuted, on DVB-T program 1, without
            // an error on the bus.
            lock (_tv)
            {
                _tv.IsOn = true;
                _tv.IsMuted = false;
                _tv.Volume = 20;
                _tv.Source = "TVD";
                _tv.Program = 1;
                _tv.LaunchedPage = null;
            }
            // These check that polling reported the reset: power on, volume 51 (20 % of 255 is
            // 51), speaker on (21 true), source 3 and program 1.
            _bus.AssertLatest(11, true);
            _bus.AssertLatest(25, 51L);
            _bus.AssertLatest(21, true);
            _bus.AssertLatest(16, 3L);
            _bus.AssertLatest(13, 1L);
            // Object 1 is the error flag. Waiting until it is no longer true keeps an error left
            // by the previous test out of this one.
            Assert.True(TestSupport.Eventually(() => !Equals(_bus.Latest(1), true)));
        }

        private static string Page(string name)
        {
            return File.ReadAllText(Path.Combine("/opt/userdata/app_www", name));
        }

        /// <summary>
        /// Searches only writes made after action runs. Fails if value reaches co during the wait
        /// that follows.
        /// </summary>
        private void AssertNoWriteWithin(uint co, object value, Action action)
        {
            var before = _bus.Writes.Count;
            action();
            // Eventually must return false here, which means the write never appeared.
            Assert.False(TestSupport.Eventually(() => _bus.Writes.Skip(before).Contains(new KeyValuePair<uint, object>(co, value)), 1),
                string.Format("CO {0} got {1}", co, value));
        }

        [Fact]
        public void TvsAreConfiguredByAddressOrHostNameAndUnconfiguredOnesIgnored()
        {
            // Object 111 is TV 2's power (11 + 100), which shows TV 2 was configured by the host
            // name.
            _bus.AssertLatest(111, true, 15);
            _bus.AssertLatest(116, 3L);

            // Objects 210 and 315 belong to the unconfigured TVs 3 and 4, so after a second no
            // write above 200 may exist.
            _bus.SendValue("210 0");
            _bus.SendValue("315 11");
            Thread.Sleep(1000);
            Assert.DoesNotContain(_bus.Writes, write => write.Key > 200);
        }

        [Fact]
        public void PolledStatesAreWrittenOnlyWhenTheyChange()
        {
            // With the TV unchanged, 3.5 s of polling must add no writes to power (11) or program
            // (13).
            var writes = _bus.Writes.Count(write => write.Key == 11 || write.Key == 13);
            Thread.Sleep(3500);
            Assert.Equal(writes, _bus.Writes.Count(write => write.Key == 11 || write.Key == 13));

            lock (_tv)
            {
                _tv.Program = 7;
                _tv.IsMuted = true;
            }
            _bus.AssertLatest(13, 7L);
            _bus.AssertLatest(23, true);
            _bus.AssertLatest(21, false);
        }

        [Fact]
        public void OffSendsPowerOffAndOnWakesTheTvWithThePersistedMac()
        {
            _bus.SendValue("10 0");
            Assert.True(TestSupport.Eventually(() => !_tv.IsOn));
            _bus.AssertLatest(11, false);

            _bus.SendValue("10 1");
            Assert.True(TestSupport.Eventually(() => _tv.IsOn));
            _bus.AssertLatest(11, true);
        }

        [Fact]
        public void OnWithoutAKnownMacRaisesNoMac()
        {
            // Waits for TV 2 to be configured and for its error flag 101 to be clear, so the true
            // checked later comes from this test.
            _bus.AssertLatest(111, true, 15);
            Assert.True(TestSupport.Eventually(() => !Equals(_bus.Latest(101), true)));

            // TV 2 has no persisted MAC, so switching it on must raise 24:NoMAC on object 102.
            _bus.SendValue("110 1");

            _bus.AssertLatest(102, "24:NoMAC");
            Assert.Contains(true, _bus.WritesTo(101));
        }

        [Fact]
        public void SpeakerAndMuteObjectsMuteAndUnmuteTheTv()
        {
            _bus.SendValue("20 0");
            Assert.True(TestSupport.Eventually(() => _tv.IsMuted));
            _bus.AssertLatest(21, false);
            _bus.AssertLatest(23, true);

            // Unmuting must leave the volume at the 20 % it had before muting.
            _bus.SendValue("22 0");
            Assert.True(TestSupport.Eventually(() => !_tv.IsMuted));
            _bus.AssertLatest(21, true);
            _bus.AssertLatest(23, false);
            Assert.Equal(20, _tv.Volume);
        }

        [Fact]
        public void AbsoluteVolumeSetsTheTvInPercent()
        {
            // 128 of 255 is 50.2 %, which the TV receives as 50. The bus keeps the raw 128.
            _bus.SendValue("24 128");

            Assert.True(TestSupport.Eventually(() => _tv.Volume == 50));
            _bus.AssertLatest(25, 128L);
        }

        [Fact]
        public void RelativeVolumeDimsTowardTheTargetAndTheStopCodeStops()
        {
            _bus.SendValue("26 11"); // up by 64: 51 -> 115, 45 %
            Assert.True(TestSupport.Eventually(() => _tv.Volume == 45));
            _bus.AssertLatest(25, 115L);

            _bus.SendValue("26 9"); // up by 255, stopped on the way
            // The pauses let the dimming move before code 8 stops it. After that the volume must
            // stay put, strictly between the 45 % start and 100 %.
            Thread.Sleep(900);
            _bus.SendValue("26 8");
            Thread.Sleep(500);
            var stoppedAt = _tv.Volume;
            Thread.Sleep(1500);
            Assert.Equal(stoppedAt, _tv.Volume);
            Assert.InRange(stoppedAt, 46, 99);
        }

        [Fact]
        public void VolumeUpDownStepsThirteenAndWhileMutedOnlyUnmutes()
        {
            // Each step is 13 of 255. 64 of 255 is 25.1 %, which becomes 25, and one step down
            // gives 51 again, which is 20 %.
            _bus.SendValue("27 1");
            Assert.True(TestSupport.Eventually(() => _tv.Volume == 25)); // 51 + 13 = 64
            _bus.SendValue("27 0");
            Assert.True(TestSupport.Eventually(() => _tv.Volume == 20));

            // Muted outside the lock, but no control request is running at this point.
            _tv.IsMuted = true;
            _bus.AssertLatest(23, true);
            // While muted, up only unmutes, so the volume is still 20 % after the half-second
            // pause.
            _bus.SendValue("27 1");
            Assert.True(TestSupport.Eventually(() => !_tv.IsMuted));
            Thread.Sleep(500);
            Assert.Equal(20, _tv.Volume);
        }

        [Fact]
        public void ProgramIsZappedByItsDigits()
        {
            _bus.SendValue("12 42");

            Assert.True(TestSupport.Eventually(() => _tv.Program == 42));
            _bus.AssertLatest(13, 42L);
        }

        [Fact]
        public void ProgramNextAndPreviousStepThePrograms()
        {
            _bus.SendValue("14 1");
            Assert.True(TestSupport.Eventually(() => _tv.Program == 2));
            _bus.SendValue("14 0");
            Assert.True(TestSupport.Eventually(() => _tv.Program == 1));
        }

        [Fact]
        public void SourceSwitchesTheInputZeroSwitchesOffAndAnUndefinedOneRaisesSrcOutOfRng()
        {
            _bus.SendValue("15 11");
            Assert.True(TestSupport.Eventually(() => _tv.Source == "H1"));
            _bus.AssertLatest(16, 11L);

            _bus.SendValue("15 17");
            _bus.AssertLatest(2, "17:SrcOutOfRng");
            _bus.AssertLatest(1, true);
            _bus.AssertLatest(1, false); // cleared by the next good state read

            // Source 0 switches the TV off instead of selecting an input.
            _bus.SendValue("15 0");
            Assert.True(TestSupport.Eventually(() => !_tv.IsOn));
        }

        [Fact]
        public void BrowserShowsTheUrlPageOnTheLastDigitalSourceAndSlotTenRaisesLnkOutOfRng()
        {
            // Starting on H1 tests that the browser first goes back to the last digital source,
            // TVD, then launches.
            _tv.Source = "H1";
            _bus.AssertLatest(16, 11L);

            _bus.SendValue("32 0");

            Assert.True(TestSupport.Eventually(() => _tv.LaunchedPage == "http://127.0.0.1/OSD_URL_0.html"));
            Assert.Equal("TVD", _tv.Source);
            Assert.Contains("<iframe src=\"http://127.0.0.1/cam.jpg\">", Page("OSD_URL_0.html"));
            // The written page must not be writable by others.
            Assert.False(File.GetUnixFileMode("/opt/userdata/app_www/OSD_URL_0.html").HasFlag(UnixFileMode.OtherWrite));

            // Link slot 10 lies outside the range.
            _bus.SendValue("32 10");
            _bus.AssertLatest(2, "23:LnkOutOfRng");
        }

        [Fact]
        public void OsdTextSlotShowsItsTextAndSlotTenRaisesTxtOutOfRng()
        {
            _bus.SendValue("30 0");

            Assert.True(TestSupport.Eventually(() => _tv.LaunchedPage == "http://127.0.0.1/OSD_URL_0.html"));
            Assert.Contains("<p>Good evening</p>", Page("OsdTextcopy0.htm"));
            // The launched page must be OsdPage.htm with its text frame pointing at this TV's
            // copy, OsdTextcopy0.htm.
            Assert.Equal(Page("OsdPage.htm").Replace("OsdTextcopy.htm", "OsdTextcopy0.htm"), Page("OSD_URL_0.html"));

            // Another TV's text has a page of its own and leaves this one's in place.
            _namedTv.LaunchedPage = null;
            // Object 131 is app object 31 of TV 2, whose page index is 1.
            _bus.SendValue("131 Hello");
            Assert.True(TestSupport.Eventually(() => _namedTv.LaunchedPage == "http://127.0.0.1/OSD_URL_1.html"));
            Assert.Contains("<p>Hello</p>", Page("OsdTextcopy1.htm"));
            Assert.Contains("<p>Good evening</p>", Page("OsdTextcopy0.htm"));

            // Text slot 10 lies outside the range.
            _bus.SendValue("30 10");
            _bus.AssertLatest(2, "14:TxtOutOfRng");
        }

        [Fact]
        public void FreeOsdTextsWithinHalfASecondAreShownTogether()
        {
            // Both texts are sent within half a second, so they must share one launch and one
            // paragraph.
            _bus.SendValue("31 Hello");
            _bus.SendValue("31 World");

            Assert.True(TestSupport.Eventually(() => _tv.LaunchedPage != null));
            // Each text waits on a timer of its own, so either may come first.
            Assert.Matches("<p>(HelloWorld|WorldHello)</p>", Page("OsdTextcopy0.htm"));
        }

        [Fact]
        public void IpConfigAndCommunicationErrorsKeepOtherErrorsOffTheBus()
        {
            // A TV that is off answers no state read, so nothing clears the errors raised here.
            _bus.SendValue("10 0");
            _bus.AssertLatest(11, false);

            // With TvIpConfig on the bus, neither TvComm nor TxtOutOfRng may replace it.
            ErrorPublisher.Raise(this, ErrorCodes.TvIpConfig, 0);
            _bus.AssertLatest(2, "13:TvIpConfig");
            AssertNoWriteWithin(2, "11:TvComm", () => ErrorPublisher.Raise(this, ErrorCodes.TvComm, 0));
            AssertNoWriteWithin(2, "14:TxtOutOfRng", () => _bus.SendValue("30 10"));
            Assert.Equal("13:TvIpConfig", _bus.Latest(2));

            // Non clears the flag, after which TvComm can show and likewise blocks TxtOutOfRng.
            // The last Non leaves no error for the next test's constructor to wait on.
            ErrorPublisher.Raise(this, ErrorCodes.Non, 0);
            _bus.AssertLatest(1, false);
            ErrorPublisher.Raise(this, ErrorCodes.TvComm, 0);
            _bus.AssertLatest(2, "11:TvComm");
            AssertNoWriteWithin(2, "14:TxtOutOfRng", () => _bus.SendValue("30 10"));
            ErrorPublisher.Raise(this, ErrorCodes.Non, 0);
        }

        [Fact]
        public void ZapWhileInCommunicationErrorWakesTheTvFirst()
        {
            _bus.SendValue("10 0");
            _bus.AssertLatest(11, false);
            // As TvConnector raises it when the TV stops answering the ping.
            ErrorPublisher.Raise(this, ErrorCodes.TvComm, 0);
            _bus.AssertLatest(2, "11:TvComm");

            // A zap while in communication error must wake the TV before zapping, which power true
            // on object 11 confirms.
            _bus.SendValue("12 5");

            Assert.True(TestSupport.Eventually(() => _tv.IsOn));
            _bus.AssertLatest(11, true);
        }
    }
}
