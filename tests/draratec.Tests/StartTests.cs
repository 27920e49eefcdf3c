/*
 * xUnit tests that drive the running app through the shared "app" fixture and check what it sends
 * to the server, logs to analytics, plays and shows. They all read the fixture's server log, audio
 * and analytics recorders and the static Settings, so state carries over between tests in the
 * collection; the test that swaps the server restores it in a finally block.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using draratec.Models;
using draratec.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace draratec.Tests
{
    /// <summary>
    /// The start and the server's messages to the app.
    /// </summary>
    [Collection("app")]
    public class StartTests
    {
        readonly AppFixture app;

        public StartTests(AppFixture app) => this.app = app;

        [Fact]
        public async Task StartShowsHomeAndReconnectsWithTheIssuedToken()
        {
            // Takes the first token the server issued in an AuthToken message, as found in its
            // log; First throws if no line matches.
            string issued = app.ServerLog.Select(l => Regex.Match(l, "AuthToken\",\"token\":\"([^\"]+)")).First(m => m.Success).Groups[1].Value;

            // The app first connects to /auth asking for a token and must then reconnect with the
            // issued one.
            Assert.Contains(app.ServerLog, l => l.StartsWith("/auth connected") && l.EndsWith("token=request"));
            await Ui.WaitUntil(() => app.ServerLog.Any(l => l.EndsWith("token=" + issued)));
            Assert.Equal(issued, App.Socket.GetToken());
            Assert.IsType<HomePage>(Assert.IsType<NavigationPage>(app.StartPage).RootPage);
        }

        [Fact]
        public async Task FirstStartShowsDisclaimerOnceAndLogsEachRetentionOnce()
        {
            Assert.NotEmpty(Microsoft.AppCenter.AppCenter.Started);
            Assert.Contains("play sounds/themeFirstPart.wav repeat", app.Audio.Played);
            Assert.True(Settings.TermsAndConditionsAgree);
            int starts = Settings.AppStarts;

            // Six starts with these gaps. Although 0 and 31 each appear twice, the test expects
            // every one of the four retention events exactly once, the disclaimer once, and
            // AppStarts raised by six.
            foreach (int daysAgo in new[] { 0, 0, 2, 8, 31, 31 })
            {
                Settings.LastAppStart = DateTime.Now.AddDays(-daysAgo);
                await Ui.On(() => app.App.SendStart());
            }

            Assert.Single(Forms.Shown, "Disclaimer");
            foreach (string retention in new[] { "draratec_0_day_retention", "draratec_1_day_retention", "draratec_7_days_retention", "draratec_30_days_retention" })
                Assert.Single(app.Analytics.Events, retention);
            Assert.Equal(starts + 6, Settings.AppStarts);
        }

        [Fact]
        public async Task SleepStopsMusicAndResumeReconnects()
        {
            await Ui.On(() => app.App.SendSleep());
            Assert.Equal("stop", app.Audio.Played.Last());

            // The socket is dropped and confirmed down first, so the connection checked at the end
            // can only come from the resume.
            App.Socket.Disconnect();
            await Ui.WaitUntil(() => !App.Socket.Connected());
            await Ui.On(() => app.App.SendResume());

            Assert.Equal("play sounds/themeFirstPart.wav repeat", app.Audio.Played.Last());
            await Ui.WaitUntil(() => App.Socket.Connected());
        }

        [Fact]
        public async Task NewerMinimumVersionForcesTheUpdatePage()
        {
            await Ui.Home();
            try
            {
                app.StartServer("4.0.7");
                await Ui.WaitUntil(() => App.Socket.Connected(), 30);
                // The half-second pause gives the app time to react to the new minimum before
                // checking that HomePage is still on top.
                await Task.Delay(500);
                Assert.IsType<HomePage>(await Ui.On(() => Ui.Top()));

                // Versions compare by number, so 4.0.10 is above 4.0.7.
                app.StartServer("4.0.10");
                var update = await Ui.WaitForPage<UpdatePage>(30);
                // Back must be reported as handled and leave the update page on top, so the page
                // cannot be dismissed.
                Assert.True(await Ui.On(() => update.SendBackButtonPressed()));
                Assert.Same(update, await Ui.On(() => Ui.Top()));
                await Ui.Tap(update, "Open store");
                await Ui.WaitUntil(() => DeviceRequests.Log.Contains("[launcher] https://play.google.com/store/apps/details?id=YOUR_ANDROID_PACKAGE_ID"));
            }
            finally
            {
                // Restarts the server with no minimum version and returns home, so later tests in
                // the collection begin connected on HomePage even if this one failed.
                app.StartServer(null);
                await Ui.WaitUntil(() => App.Socket.Connected(), 30);
                await Ui.Home();
            }
        }

        [Fact]
        public async Task InfoFromTheScreenIsLogged()
        {
            // A fresh room per run keeps this test's messages apart from other tests; both sides
            // join it, and the pause lets the joins settle before Info is sent.
            string room = Guid.NewGuid().ToString();
            await using var screen = await Peer.Connect();
            await screen.Send(new ChatStatus { RoomId = room, Status = Status.Join });
            App.Socket.EmitMessage(new ChatStatus { RoomId = room, Status = Status.Join });
            await Task.Delay(500);

            await screen.Send(new Info { RoomId = room, Dict = new[] { new KeyValue { Key = "screen", Value = "tv" }, new KeyValue { Key = "browser", Value = "web" } } });

            // The expected event is the name followed by each key=value pair, separated by spaces,
            // in the order sent.
            await Ui.WaitUntil(() => app.Analytics.Events.Contains("draratec_screen_info screen=tv browser=web"));
        }
    }
}
