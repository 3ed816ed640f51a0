using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using AppleTvStandIn;
using telbetia;
using Xunit;

namespace Tests
{
    /// <summary>
    /// One test a job, through the module as the SIMPL host joins it, against the box
    /// and licence service stand-ins.
    /// </summary>
    [Collection("module")]
    public sealed class JobTests
    {
        readonly ModuleFixture _f;

        public JobTests(ModuleFixture fixture)
        {
            _f = fixture;
            _f.LivingRoom.WaitFor("APPLETVSESSIONACTIVE", "1");
        }

        static int Count(System.Collections.Generic.IEnumerable<string> lines, string text)
        {
            return lines.Count(l => l != null && l.Contains(text));
        }

        void WaitForBox(string line, int before = 0)
        {
            ModuleFixture.Until(() => Count(_f.LivingRoomBox.Log, line) > before, 10, "box: " + line);
        }

        [Fact]
        public void StartLoadsTheLicenceFileAndRunsTheTrialForAWrongKey()
        {
            Assert.Equal("1", _f.LivingRoom["CONFIGLOADED"]);
            Assert.Equal("1", _f.LivingRoom["TRIALMODEACTIVE"]);
            Assert.NotEqual("1", _f.LivingRoom["LICENCEKEYOK"]);
            Assert.Null(_f.Kitchen["CONFIGLOADED"]);
            Assert.Null(_f.Kitchen["APPLETVCONNECTED"]);
        }

        [Fact]
        public void DiscoveryMatchesTheBoxNameOnly()
        {
            Assert.Equal("1", _f.LivingRoom["APPLETVFOUND"]);
            Assert.Equal("1", _f.Bedroom["APPLETVFOUND"]);
            Assert.Null(_f.Kitchen["APPLETVFOUND"]);
        }

        [Fact]
        public void PairVerifyStartsTheSessionAndResetReconnects()
        {
            Assert.Equal("1", _f.LivingRoom["APPLETVCONNECTED"]);
            Assert.Equal("1", _f.LivingRoom["APPLETVVERIFIED"]);
            Assert.Contains(_f.LivingRoomBox.Log, l => l.Contains("signature valid"));

            // The session output only changes to 1 again after it has dropped to 0.
            var links = Count(_f.LivingRoomBox.Log, "link from");
            var sessions = Count(_f.LivingRoom.Changes, "APPLETVSESSIONACTIVE = 1");
            _f.LivingRoom.Press("RESETCONNECTION");
            ModuleFixture.Until(() => Count(_f.LivingRoom.Changes, "APPLETVSESSIONACTIVE = 1") > sessions, 20, "a new session");
            Assert.Equal(links + 1, Count(_f.LivingRoomBox.Log, "link from"));
        }

        [Fact]
        public void AHeldKeyIsSentDownThenUp()
        {
            var before = _f.LivingRoomBox.Log.Count;
            _f.LivingRoom.Set("NAVUP", "1");
            WaitForBox("HID 1 down");
            Thread.Sleep(300);
            Assert.Equal(0, Count(_f.LivingRoomBox.Log.Skip(before), "HID 1 up"));
            _f.LivingRoom.Set("NAVUP", "0");
            WaitForBox("HID 1 up");
        }

        [Fact]
        public void AppsAreListedAndLaunchedByNameWithAnExactMatchFirst()
        {
            var apps = _f.LivingRoomBox.Apps.Values.ToList();
            for (var i = 0; i < apps.Count; i++)
                Assert.Equal(apps[i], _f.LivingRoom["APPNAME[" + (i + 1) + "]"]);

            _f.LivingRoom.Set("LAUNCHAPPBYNAME$", "mus");
            WaitForBox("launch com.apple.TVMusic");
            _f.LivingRoom.Set("LAUNCHAPPBYNAME$", "tv");
            WaitForBox("launch com.apple.TVWatchList");
            Assert.Equal(0, Count(_f.LivingRoomBox.Log, "launch com.apple.TVShows"));
        }

        [Fact]
        public void TextIsEnteredReadBackAndCleared()
        {
            _f.LivingRoom.Set("TEXTENTRY$", "hello");
            ModuleFixture.Until(() => _f.LivingRoomBox.Text == "hello", 10, "box text");
            _f.LivingRoom.WaitFor("CURRENTTEXT$", "hello", 10);
            Assert.Equal("1", _f.LivingRoom["INPUTTEXTFOCUS"]);

            _f.LivingRoomBox.Text = "typed on the box";
            _f.LivingRoom.Press("GETINPUTTEXT");
            _f.LivingRoom.WaitFor("CURRENTTEXT$", "typed on the box", 10);

            _f.LivingRoom.Press("CLEARINPUTTEXT");
            ModuleFixture.Until(() => _f.LivingRoomBox.Text == "", 10, "box text cleared");
            _f.LivingRoom.WaitFor("CURRENTTEXT$", "", 10);
        }

        [Fact]
        public void PowerFeedbackFollowsTheBox()
        {
            _f.LivingRoom.Press("SLEEP");
            _f.LivingRoom.WaitFor("ASLEEPFB", "1", 10);
            Assert.Equal("0", _f.LivingRoom["AWAKEFB"]);
            _f.LivingRoom.Press("SCREENSAVER");
            _f.LivingRoom.WaitFor("SCREENSAVERFB", "1", 10);
            Assert.Equal("0", _f.LivingRoom["ASLEEPFB"]);
            _f.LivingRoom.Press("WAKE");
            _f.LivingRoom.WaitFor("AWAKEFB", "1", 10);
            Assert.Equal("0", _f.LivingRoom["SCREENSAVERFB"]);
        }

        [Fact]
        public void NowPlayingFollowsTheBoxItem()
        {
            Assert.Equal("Harbour Lights", _f.LivingRoom["NOWPLAYINGTITLE$"]);
            Assert.Equal("0:04:05", _f.LivingRoom["NOWPLAYINGDURATION$"]);
            Assert.Matches(@"^0:0\d:\d\d$", _f.LivingRoom["NOWPLAYINGPOSITION$"]);

            var playing = _f.LivingRoomBox.Playing;
            _f.LivingRoom.Press("PLAYPAUSE");
            _f.LivingRoom.WaitFor(playing ? "MEDIAPAUSEDFB" : "MEDIAPLAYINGFB", "1", 10);
            Assert.Equal("0", _f.LivingRoom[playing ? "MEDIAPLAYINGFB" : "MEDIAPAUSEDFB"]);
            Assert.NotEqual("1", _f.LivingRoom["MEDIANOTPLAYINGFB"]);
        }

        [Fact]
        public async Task TheArtworkUrlServesTheBoxImage()
        {
            var url = _f.LivingRoom["NOWPLAYINGIMAGEURL$"];
            Assert.Matches(@"^http://[\d.]+:18091/living-room/NowPlaying\.jpg$", url);
            using (var http = new HttpClient())
            {
                Assert.Equal(_f.LivingRoomBox.Image, await http.GetByteArrayAsync(url));
                Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(url.Replace("living-room", "kitchen"))).StatusCode);
            }
        }

        [Fact]
        public void AnEmptyKeyAsksTheServiceAndWorksInItsTrialAndTheFileIsReRead()
        {
            Assert.Equal("1", _f.Bedroom["TRIALMODEACTIVE"]);
            Assert.NotEqual("1", _f.Bedroom["LICENCEKEYOK"]);
            Assert.Contains(_f.Console, l => l != null && l.StartsWith("[licence] GET /api/v1/licensing/"));
            Assert.Equal("1", _f.Bedroom["APPLETVSESSIONACTIVE"]);

            var loads = Count(_f.Console, "'Living Room': Licence file has been (re-)loaded");
            File.WriteAllText(_f.LicenceFile, File.ReadAllText(_f.LicenceFile));
            ModuleFixture.Until(() => Count(_f.Console, "'Living Room': Licence file has been (re-)loaded") > loads, 35, "licence file reload");
        }

        [Fact]
        public void DebugLinesFollowEnableDebug()
        {
            _f.LivingRoom.Set("ENABLEDEBUG", "1");
            // The name of a box that holds braces reaches the debug log as it is.
            using (var den = new AppleTvBox("Den {1}", Path.Combine(AppContext.BaseDirectory, "data", "box-key.json"), _f.LicenceFile))
            {
                den.Start();
                MdnsListener.SendQuery();
                ModuleFixture.Until(() => Count(_f.Console, "[DEBUG] MdnsListener: 'Den {1}' is reporting") > 0, 10, "the debug line of a name with braces");
            }
            var requests = Count(_f.LivingRoomBox.Log, "app list requested");
            _f.LivingRoom.Press("REFRESHAPPLIST");
            ModuleFixture.Until(() => Count(_f.Console, "[DEBUG] App: 'Music'") > 0, 10, "debug lines");

            _f.LivingRoom.Set("ENABLEDEBUG", "0");
            Thread.Sleep(200);
            var debugLines = Count(_f.Console, "[DEBUG]");
            _f.LivingRoom.Press("REFRESHAPPLIST");
            WaitForBox("app list requested", requests + 1);
            Thread.Sleep(500);
            Assert.Equal(debugLines, Count(_f.Console, "[DEBUG]"));
        }
    }
}
