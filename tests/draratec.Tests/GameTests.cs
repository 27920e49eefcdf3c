/*
 * Drives GamePage in two ways: whole matches and tutorials played end to end by feeding
 * accelerometer readings and letting the page's own timers show the paddle, and single rules
 * checked by writing GamePage's private fields and calling its private methods through reflection,
 * then reading fields and the allTimers array back. Get, Set and Call look members up by name, so
 * a renamed member makes GetField or GetMethod return null and the helper throws a
 * NullReferenceException. SingleGame builds a page that is never pushed and waits one pass of the
 * main loop so the page's own score reset runs first; Leave ends such a page. Tests share the
 * "app" collection fixture, so Settings and the app's socket carry over from test to test, and
 * tests set the Settings they depend on first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Threading.Tasks;
using draratec.Models;
using draratec.Pages;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace draratec.Tests
{
    /// <summary>
    /// The game, played through the accelerometer with the page's own timers; the rules it
    /// rests on, read and set through its fields.
    /// </summary>
    [Collection("app")]
    public class GameTests
    {
        /// <summary>
        /// Non-public instance members only; static members of GamePage are not found with these
        /// flags.
        /// </summary>
        const BindingFlags Private = BindingFlags.NonPublic | BindingFlags.Instance;
        readonly AppFixture app;

        /// <summary>
        /// xUnit injects the one fixture shared by the "app" collection, so every test here runs
        /// against the same app and logs.
        /// </summary>
        public GameTests(AppFixture app) => this.app = app;

        /// <summary>
        /// The unboxing cast throws InvalidCastException when T differs from the field's type, e.g.
        /// Get&lt;int&gt; on a bool field.
        /// </summary>
        static T Get<T>(GamePage game, string field) => (T)typeof(GamePage).GetField(field, Private).GetValue(game);

        static void Set(GamePage game, string field, object value) => typeof(GamePage).GetField(field, Private).SetValue(game, value);

        /// <summary>
        /// The return value comes back boxed, and an exception thrown inside the method arrives
        /// wrapped in TargetInvocationException.
        /// </summary>
        static object Call(GamePage game, string method, params object[] args) => typeof(GamePage).GetMethod(method, Private).Invoke(game, args);

        /// <summary>
        /// Turns a member name of the private nested PaddlePosition enum into a boxed value that
        /// Call can pass to CalculatePosition; the match is case-sensitive and an unknown name
        /// throws ArgumentException.
        /// </summary>
        static object Paddle(string name) => Enum.Parse(typeof(GamePage).GetNestedType("PaddlePosition", BindingFlags.NonPublic), name);

        /// <summary>
        /// Visibility is read on the UI thread through Ui.On.
        /// </summary>
        static Task<bool> PaddleShown(GamePage game) => Ui.On(() => Ui.Named<Image>(game, "paddle").IsVisible);

        /// <summary>
        /// One accelerometer reading with z = 1.5; the tests here treat it as a forehand.
        /// </summary>
        static void Forehand() => Accelerometer.Feed(1, 0, 1.5);

        /// <summary>
        /// The same reading with z negated, treated as a backhand.
        /// </summary>
        static void Backhand() => Accelerometer.Feed(1, 0, -1.5);

        /// <summary>
        /// Swings when the paddle shows: a backhand from the left edge, else a forehand, so the
        /// ball stays on the table.
        /// </summary>
        static async Task Swing(GamePage game, int seconds = 30)
        {
            // Waits up to the given seconds, 30 by default, for the page to show the paddle.
            await Ui.WaitUntil(() => Ui.Named<Image>(game, "paddle").IsVisible, seconds);
            // Position is read only after the paddle shows, so the stroke is chosen for the place
            // the ball reached.
            if (Get<int>(game, "position") == 1)
                Backhand();
            else
                Forehand();
        }

        /// <summary>
        /// A single game's page as PlayersPage opens it, not shown; Leave() ends it.
        /// </summary>
        static async Task<GamePage> SingleGame()
        {
            // Single mode with no role and no tutorial, so the page plays an ordinary game against
            // the computer of the current round.
            Settings.GameMode = "single";
            Settings.Role = string.Empty;
            Settings.HasTutorial = false;
            // Built on the UI thread but not pushed, so Ui.Top never returns it; an out-of-range
            // Settings.Round throws here.
            var game = await Ui.On(() => new GamePage(Constants.ROUND_CONFIGS[Settings.Round]));
            // The page clears its scores on the main loop after it is built; a test sets them after.
            await Ui.On(() => { });
            return game;
        }

        /// <summary>
        /// Ends a page from SingleGame through GoHome on the UI thread.
        /// </summary>
        static Task Leave(GamePage game) => Ui.On(() => game.GoHome());

        [Fact]
        public async Task TutorialTeachesEachRoundInOrderThenOpensPlayers()
        {
            // With a tutorial pending, PlayersPage offers the Tutorial button.
            var players = await app.ToPlayers(tutorial: true);
            // Events logged before the tap are skipped later, so the checks see only this
            // tutorial's events.
            int events = app.Analytics.Events.Count;
            await Ui.Tap(players, "Tutorial");
            var game = await Ui.WaitForPage<GamePage>();
            // Skip is shown while the tutorial runs.
            Assert.True(await Ui.On(() => Ui.Named<Button>(game, "skipButton").IsVisible));

            // Each pass answers one appearance of the paddle with one stroke, until the tutorial's
            // end puts PlayersPage on top.
            while (!(await Ui.On(() => Ui.Top()) is PlayersPage))
            {
                // Wakes either on the paddle or on the tutorial's end; 30 seconds allows for the
                // page's pauses between rounds.
                await Ui.WaitUntil(() => Ui.Top() is PlayersPage || Ui.Named<Image>(game, "paddle").IsVisible, 30);
                // The wait may have ended on PlayersPage, so with no paddle the loop condition
                // gets to exit.
                if (!await PaddleShown(game))
                    continue;
                // Round 3 is answered with a backhand and every other round with a forehand.
                if (Get<int>(game, "tutorialRound") == 3)
                    Backhand();
                else
                    Forehand();
                // Waiting for the paddle to hide keeps a single appearance from being answered
                // twice.
                await Ui.WaitUntil(() => !Ui.Named<Image>(game, "paddle").IsVisible);
            }

            // Finishing the tutorial clears HasTutorial, so it is not offered again.
            Assert.False(Settings.HasTutorial);
            // Distinct keeps first occurrences in order, so a started log of 0, 1, 1, 2 reduces to
            // 0, 1, 2; the check needs rounds 0 to 6 in that order.
            var log = app.Analytics.Events.Skip(events).ToList();
            // A lost point repeats its round, so a swing the busy machine reads too late only adds a repeat.
            Assert.Equal(Enumerable.Range(0, 7).Select(r => "draratec_tutorial_round_started round=" + r), log.Where(e => e.StartsWith("draratec_tutorial_round_started")).Distinct());
            // The completion event is logged on top of the seven round starts.
            Assert.Contains("draratec_tutorial_completed", log);
        }

        [Fact]
        public async Task SkipEndsTheTutorialAtOnce()
        {
            var players = await app.ToPlayers(tutorial: true);
            await Ui.Tap(players, "Tutorial");
            var game = await Ui.WaitForPage<GamePage>();
            // Tapping Skip returns to PlayersPage without playing any round.
            await Ui.Tap(game, "Skip >");
            await Ui.WaitForPage<PlayersPage>();
            Assert.False(Settings.HasTutorial);
            // Null slots are timers the page never made; every timer it did make must be stopped
            // once the tutorial is skipped.
            Assert.All(Get<System.Timers.Timer[]>(game, "allTimers").Where(t => t != null), t => Assert.False(t.Enabled));
        }

        [Fact]
        public async Task SingleMatchAgainstTheComputerReachesTheScreen()
        {
            // Round 0 makes the computer's name the one in ROUND_CONFIGS[0]; Vibrate on lets a
            // stroke vibrate.
            Settings.Round = 0;
            Settings.Vibrate = true;
            var players = await app.ToPlayers(tutorial: false);
            // A second socket client acts as the screen; await using disconnects it when the test
            // ends.
            await using var screen = await Peer.Connect();
            await screen.Send(new ChatStatus { RoomId = Settings.RoomId, Status = Status.Join });
            // Gives the join 300 ms to reach the server before Single is tapped.
            await Task.Delay(300);
            await Ui.Tap(players, "Single");
            var game = await Ui.WaitForPage<GamePage>();
            // The screen receives the game config naming the round's computer.
            await screen.WaitFor("GameConfig", m => m.GetProperty("compName").GetString() == Constants.ROUND_CONFIGS[0].CompName);

            // One rally: the player's stroke, a short vibration on a phone without haptics, then
            // the computer's return.
            HapticFeedback.IsSupported = false;
            // The player's stroke while haptics are reported unsupported.
            await Swing(game);
            // Messages already received are skipped, so only a return after this stroke counts.
            int seen = screen.Received.Count;
            await screen.WaitFor("Packet", m => m.GetProperty("state").GetString() == "compHit", since: seen);
            // Haptics are switched back on before any assert, so a failing check does not leave
            // them off for later tests.
            HapticFeedback.IsSupported = true;
            // Without haptics the stroke falls back to a 10 ms vibration.
            Assert.Contains("[vibration] vibrate 00:00:00.0100000", DeviceRequests.Log);
            Assert.Contains("play sounds/0.wav", app.Audio.Played);

            // No more strokes: the computer takes the point that ends the game.
            Set(game, "compScores", 10);
            // With the computer on 10 and no more strokes from the player, the next point takes it
            // to 11 and ends the game; 60 seconds covers the rally.
            await Ui.WaitUntil(() => Ui.Named<Label>(game, "title").Text == "You are a loser!", 60);
            // The screen is told the final score of 11.
            await screen.WaitFor("Score", m => m.GetProperty("compScores").GetInt32() == 11);
            // A loss leaves the round where it was.
            Assert.Equal(0, Settings.Round);

            await Ui.WaitUntil(() => Ui.Named<Button>(game, "nextButton").IsVisible);
            // Next plays again on a new GamePage that replaces this one.
            await Ui.Tap(game, "Next >");
            await Ui.WaitUntil(() => Ui.Top() is GamePage next && next != game);
            // The new page is read from the top of the stack and exited.
            await Ui.Exit((GamePage)await Ui.On(() => Ui.Top()));
        }

        [Fact]
        public async Task GameEndsAtElevenWithATwoPointLeadFromTenAll()
        {
            var game = await SingleGame();
            // Read once; each case empties it, so a non-null slot afterwards was set by that
            // case's UpdateState.
            var timers = Get<System.Timers.Timer[]>(game, "allTimers");
            // Cases as scores before the point: from 10-9 a player point makes 11-9 and ends; from
            // 10-10 it makes 11-10, one point ahead, and play goes on; from 11-10 it makes 12-10
            // and ends. The computer rows mirror these. Slot 8 is checked for a player win and
            // slot 11 for a computer win.
            foreach (var (player, comp, point, ends, winnerSlot) in new[]
            {
                (10, 9, "playerWon", true, 8), (10, 10, "playerWon", false, 8), (11, 10, "playerWon", true, 8),
                (9, 10, "compWon", true, 11), (10, 10, "compWon", false, 11), (10, 11, "compWon", true, 11),
            })
            {
                Set(game, "playerScores", player);
                Set(game, "compScores", comp);
                // Stops whatever the page had running, so no timer fires while the case is
                // checked.
                Call(game, "CancelAllTimers");
                Array.Clear(timers, 0, timers.Length);
                // Applies one point for the side named in the case.
                Call(game, "UpdateState", point);
                // The winner's slot is filled exactly when the case says the game ends.
                Assert.Equal(ends, timers[winnerSlot] != null);
            }
            await Leave(game);
        }

        [Fact]
        public async Task ServeTurnsTwoEachThenOneEachInDeuce()
        {
            var game = await SingleGame();
            var timers = Get<System.Timers.Timer[]>(game, "allTimers");
            // Cases: at 3-4 a player holding 2 serves keeps 1; with 1 left, the serve passes and
            // the computer gets 2; at 5-5 the computer's last serve hands the player 2; at 10-10
            // and 11-11 deuce turns on and each side serves once.
            foreach (var (player, comp, playerServes, compServes, servesAfter, deuce) in new[]
            {
                (3, 4, 2, 0, (1, 0), false), (3, 4, 1, 0, (0, 2), false), (5, 5, 0, 1, (2, 0), false),
                (10, 10, 1, 0, (0, 1), true), (11, 11, 0, 1, (1, 0), true),
            })
            {
                Set(game, "playerScores", player);
                Set(game, "compScores", comp);
                Set(game, "playerServes", playerServes);
                Set(game, "compServes", compServes);
                // Reset in each case, so a true result comes from this call alone.
                Set(game, "isDeuce", false);
                Call(game, "CancelAllTimers");
                Array.Clear(timers, 0, timers.Length);
                // Counts one point against the serve counters and decides the next server.
                Call(game, "UpdateState", "scoresCount");
                Assert.Equal(servesAfter, (Get<int>(game, "playerServes"), Get<int>(game, "compServes")));
                Assert.Equal(deuce, Get<bool>(game, "isDeuce"));
                // Slot 17 is filled when the player serves next and slot 18 when the computer
                // does, never both.
                Assert.Equal(servesAfter.Item1 > 0, timers[17] != null);
                Assert.Equal(servesAfter.Item1 == 0, timers[18] != null);
            }
            await Leave(game);
        }

        [Fact]
        public async Task StrokeAndSpeedDecideWhereTheBallLands()
        {
            var game = await SingleGame();
            // Cases are (from, stroke, speed, to): from 2 a Left at 400 lands on 3 but at 300 on
            // 4; Right from 3 mirrors it with 2 and 1; Up lands on 6 and Down on 5; from 0 a Left
            // stays on 0.
            foreach (var (from, stroke, speed, to) in new[]
            {
                (2, "Left", 400, 3), (2, "Left", 300, 4), (3, "Right", 400, 2), (3, "Right", 300, 1),
                (1, "Left", 400, 3), (1, "Right", 400, 0), (4, "Left", 400, 5), (4, "Right", 200, 1),
                (2, "Up", 400, 6), (3, "Down", 400, 5), (0, "Left", 400, 0),
            })
                Assert.Equal(to, (int)Call(game, "CalculatePosition", from, speed, Paddle(stroke)));
            // The page was only used for its calculation, so it is ended here.
            await Leave(game);
        }

        [Fact]
        public async Task RoundAdvancesOnlyOnAWinAndWrapsAfterTheLast()
        {
            // Starts on the last round to see what happens past it.
            Settings.Round = Constants.ROUND_CONFIGS.Length - 1;
            var game = await SingleGame();
            // A computer win leaves the round unchanged, even on the last one.
            Call(game, "UpdateState", "compWinner");
            await Ui.WaitUntil(() => Ui.Named<Button>(game, "nextButton").IsVisible);
            Assert.Equal(Constants.ROUND_CONFIGS.Length - 1, Settings.Round);

            // A player win on the last round wraps Round back to 0 and sets Won.
            Call(game, "UpdateState", "playerWinner");
            await Ui.WaitUntil(() => Settings.Round == 0);
            Assert.True(Settings.Won);
            await Leave(game);
        }

        [Fact]
        public async Task PrivateMatchAsClientMirrorsTheHost()
        {
            // No tutorial, so the Multiplayer button shows.
            var players = await app.ToPlayers(tutorial: false);
            await using var host = await Peer.Connect();
            // The peer looks for a match with no room, so the app's Multiplayer tap can pair with
            // it.
            await host.Send(new ChatStatus { Status = Status.Look });
            await Task.Delay(300);
            // App messages sent before the tap are skipped by WaitForApp.
            int sent = app.FromApp.Length;
            await Ui.Tap(players, "Multiplayer");
            var game = await Ui.WaitForPage<GamePage>(20);
            // Paired with a peer that was already looking, the app takes the client role.
            Assert.Equal("client", Settings.Role);
            // Waits for the app to send a message with status 11 after the tap.
            await app.WaitForApp("\"status\":11", 15, sent);
            string room = Settings.RoomId;

            await host.Send(new GameConfig { RoomId = room, PlayerName = "Host", Mode = "private", Role = "server" });
            var echo = await host.WaitFor("GameConfig");
            // The echo carries the host's name as playerName and the app's player as compName.
            Assert.Equal(("Host", "Ann"), (echo.GetProperty("playerName").GetString(), echo.GetProperty("compName").GetString()));
            await host.Send(new Score { RoomId = room, PlayerScores = 3, CompScores = 1, PlayerServes = 2 });
            // A score of 3-1 from the host comes back as 1-3: the client swaps the sides.
            await host.WaitFor("Score", m => m.GetProperty("playerScores").GetInt32() == 1 && m.GetProperty("compScores").GetInt32() == 3);

            // The host serves to position 1 of its court, which is 4 of the client's.
            await Ui.WaitUntil(() => Get<string>(game, "state") == "compServe", 10);
            // A hit to position 1 in the host's court.
            await host.Send(new Packet { RoomId = room, State = "playerHit", Position = 1, Time = 400 });
            await Ui.WaitUntil(() => Ui.Named<Image>(game, "paddle").IsVisible);
            // The client mirrors the position: 5 - 1 = 4.
            Assert.Equal(4, Get<int>(game, "position"));
            Forehand();
            var stroke = await host.WaitFor("Packet", m => m.GetProperty("state").GetString() == "compHit");
            // The client's return is mirrored back the same way before it is sent.
            Assert.Equal(5 - Get<int>(game, "position"), stroke.GetProperty("position").GetInt32());

            // The host takes the point that ends the game; Yes plays again, No goes home.
            foreach (bool again in new[] { true, false })
            {
                // Rematch is answered Yes on the first pass and No on the second.
                Ui.Answer(new Dictionary<string, bool> { { "Rematch", again } });
                // Prompts counted before the point, so the wait below needs a new one.
                int rematches = Forms.Shown.Count(t => t == "Rematch");
                // The host's side stands on 10 against 0, so its next point ends the game.
                Set(game, "compScores", 10);
                Set(game, "playerScores", 0);
                // A point the host reports as its own win is the computer's point on the client.
                await host.Send(new Packet { RoomId = room, State = "playerWon", Position = 2 });
                await Ui.WaitUntil(() => Forms.Shown.Count(t => t == "Rematch") > rematches, 20);
                // Yes restarts with the computer's score back at 0; No returns to HomePage.
                await Ui.WaitUntil(() => again ? Get<int>(game, "compScores") == 0 : Ui.Top() is HomePage);
            }
            // Going home after No tells the host the client left.
            await host.WaitFor("ChatStatus", m => m.GetProperty("status").GetInt32() == (int)Status.Leave);
        }

        [Fact]
        public async Task PrivateMatchAsHostTakesTheClientsReturnsAndEndsWhenItLeaves()
        {
            // HostMatch leaves the app hosting a match with a peer as client.
            var (game, client) = await app.HostMatch();
            await using var _ = client;
            Assert.Equal("server", Settings.Role);
            string room = Settings.RoomId;

            // 15 seconds covers the host's delay before the match starts.
            await client.WaitFor("GameConfig", seconds: 15);
            await client.Send(new GameConfig { RoomId = room, PlayerName = "Ann", CompName = "Guest", Mode = "private", Role = "client" });
            // The client's name becomes the host's opponent.
            await Ui.WaitUntil(() => Ui.Named<Label>(game, "compNameText").Text == "Guest");

            // The host serves; the client returns to position 2 of its court, 3 of the host's.
            int seen = client.Received.Count;
            // The host serves.
            await Swing(game);
            var hit = await client.WaitFor("Packet", m => m.GetProperty("state").GetString() == "playerHit", since: seen);
            // Waits twice the reported flight time plus 100 ms before returning, e.g. 2 × 400 +
            // 100 = 900 ms.
            await Task.Delay(2 * hit.GetProperty("time").GetInt32() + 100);
            await client.Send(new Packet { RoomId = room, State = "compHit", Position = 3, Time = 400 });
            await Ui.WaitUntil(() => Ui.Named<Image>(game, "paddle").IsVisible, 5);
            // The host uses the position exactly as the client sent it.
            Assert.Equal(3, Get<int>(game, "position"));

            // The client leaving makes the host show Exit and go home.
            await client.Send(new ChatStatus { RoomId = room, Status = Status.Leave });
            await Ui.WaitUntil(() => Forms.Shown.Contains("Exit"));
            await Ui.WaitForPage<HomePage>();
        }

        [Fact]
        public async Task BackAsksAndYesLeavesTheGame()
        {
            var players = await app.ToPlayers(tutorial: false);
            await Ui.Tap(players, "Single");
            var game = await Ui.WaitForPage<GamePage>();
            // Opening a game starts reading the accelerometer.
            Assert.True(Accelerometer.IsMonitoring);

            // No to Exit keeps the game open.
            Ui.Answer(new Dictionary<string, bool> { { "Exit", false } });
            await Ui.Back(game);
            await Task.Delay(300);
            Assert.Same(game, await Ui.On(() => Ui.Top()));

            // Messages before the exit are skipped, so the status 9 found is this exit's.
            int sent = app.FromApp.Length;
            string room = Settings.RoomId;
            await Ui.Exit(game);
            // Leaving sends status 9 for the game's room.
            await app.WaitForApp("\"roomId\":\"" + room + "\",\"status\":9", since: sent);
            // Reading the accelerometer stops with the game.
            Assert.False(Accelerometer.IsMonitoring);
            Assert.All(Get<System.Timers.Timer[]>(game, "allTimers").Where(t => t != null), t => Assert.False(t.Enabled));
            // The theme music resumes on repeat once back home.
            Assert.Equal("play sounds/themeFirstPart.wav repeat", app.Audio.Played.Last());
        }
    }
}
