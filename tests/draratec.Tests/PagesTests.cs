/*
 * Drives the menu pages, the room join flow, the lobby and the socket services through the shared
 * app fixture: a test taps buttons by their text, answers alerts and prompts with prepared
 * replies, and then checks Settings, the page on top of the stack, analytics events, device
 * requests and the lines logged by the app and by the server. Counts taken before an action, of
 * Forms.Shown, FromApp or Analytics.Events, let a check see only what that action produced,
 * because these logs keep growing across the collection. Peer connections play screens and other
 * players in a room. The socket tests change the shared client's token and namespace and put both
 * back afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using draratec.Models;
using draratec.Pages;
using draratec.Services;
using Plugin.XamarinAppRating;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xunit;

namespace draratec.Tests
{
    /// <summary>
    /// The menu, lobby and settings pages, and the socket services.
    /// </summary>
    [Collection("app")]
    public class PagesTests
    {
        /// <summary>
        /// Shared by every test in the "app" collection, so logs and Settings carry over from
        /// earlier tests.
        /// </summary>
        readonly AppFixture app;

        public PagesTests(AppFixture app) => this.app = app;

        /// <summary>
        /// Finds the element by name and reads IsVisible on the UI thread.
        /// </summary>
        static Task<bool> Visible(Page page, string name) => Ui.On(() => Ui.Named<VisualElement>(page, name).IsVisible);

        [Fact]
        public async Task HomeOpensEachMenuAndAsksForRatingOnQualifyingStarts()
        {
            // Cast to the implementation type to read how many rating requests were made.
            var rating = (AppRatingImplementation)CrossAppRating.Current;
            // Each menu button pushes its own page type.
            foreach (var (button, page) in new[] { ("Play", typeof(ConnectionPage)), ("Options", typeof(OptionsPage)), ("About", typeof(AboutPage)) })
            {
                // Starts each case from HomePage.
                await Ui.Home();
                await Ui.Tap(await Ui.WaitForPage<HomePage>(), button);
                await Ui.WaitUntil(() => Ui.Top().GetType() == page);
            }

            // No tutorial pending and no rating shown yet, so only AppStarts decides the prompt.
            Settings.HasTutorial = false;
            Settings.RateShown = false;
            // Cases as (starts, answer, asked): 2 starts shows no prompt; 3 shows it and No
            // requests nothing; 1 shows it again and Yes requests a rating.
            foreach (var (starts, answer, asked) in new[] { (2, true, false), (3, false, true), (1, true, true) })
            {
                int shown = Forms.Shown.Count(t => t == "Rate game");
                int requests = rating.Requests;
                Settings.AppStarts = starts;
                // The dictionary answers the "Rate game" alert.
                await Ui.Home(new Dictionary<string, bool> { { "Rate game", answer } });
                // The prompt can follow HomePage, so the check waits half a second.
                await Task.Delay(500);
                Assert.Equal(asked, Forms.Shown.Count(t => t == "Rate game") > shown);
                Assert.Equal(asked && answer, rating.Requests > requests);
            }
            // Showing the prompt marks it as shown.
            Assert.True(Settings.RateShown);
        }

        [Fact]
        public async Task OptionsShowAndStoreSettings()
        {
            // Stored values the page must show when it opens.
            Settings.PlayerName = "Ann";
            Settings.IsLefthander = true;
            Settings.Vibrate = false;
            Settings.IsOver13 = "yes";
            await Ui.Home();
            await Ui.Tap(await Ui.WaitForPage<HomePage>(), "Options");
            var options = await Ui.WaitForPage<OptionsPage>();
            // The page reads Settings as text: a lefthander shows Left, Vibrate off shows Off and
            // "yes" shows Yes.
            Assert.Equal(new[] { "Ann", "Left", "Off", "Yes" }, await Ui.On(() => new[] { "nameValueLabel", "handValueLabel", "haptickValueLabel", "over13ValueLabel" }.Select(n => Ui.Named<Label>(options, n).Text).ToArray()));

            await Ui.On(() =>
            {
                // Turning handSwitch on stores a right hand, so IsLefthander turns false.
                Ui.Named<Switch>(options, "handSwitch").IsToggled = true;
                Ui.Named<Switch>(options, "hapticSwitch").IsToggled = true;
                Ui.Named<Switch>(options, "over13Switch").IsToggled = false;
            });
            // Each switch writes Settings at once, with no save step.
            Assert.False(Settings.IsLefthander);
            Assert.True(Settings.Vibrate);
            Assert.Equal("no", Settings.IsOver13);
            Assert.Equal(new[] { "Right", "On", "No" }, await Ui.On(() => new[] { "handValueLabel", "haptickValueLabel", "over13ValueLabel" }.Select(n => Ui.Named<Label>(options, n).Text).ToArray()));

            // The background drifts while the page shows and stops once it is left.
            var background = Ui.Named<Image>(options, "background");
            // The background drift runs as a TranslateTo animation while the page shows.
            await Ui.WaitUntil(() => background.AnimationIsRunning("TranslateTo"));
            await Ui.Back(options);
            await Ui.WaitForPage<HomePage>();
            // Leaving the page stops the drift within 2 seconds.
            await Ui.WaitUntil(() => !background.AnimationIsRunning("TranslateTo"), 2);
        }

        [Fact]
        public async Task OptionsNamePromptAsksAgainWhenBlankAndCancelKeepsTheName()
        {
            Settings.PlayerName = "Ann";
            await Ui.Home();
            await Ui.Tap(await Ui.WaitForPage<HomePage>(), "Options");
            var options = await Ui.WaitForPage<OptionsPage>();
            // Replies in order: blank, a name, then null for cancel.
            var answers = new Queue<string>(new[] { "  ", "Bob", null });
            var asked = new List<string>();
            // Records the value each prompt opens with and returns the next reply.
            Ui.Answer(new Dictionary<string, bool>(), p => { asked.Add(p.InitialValue); return answers.Dequeue(); });

            await Ui.Tap(options, "Edit");
            // A blank reply asks again; the second reply stores Bob.
            await Ui.WaitUntil(() => Settings.PlayerName == "Bob");
            Assert.Equal("Bob", await Ui.On(() => Ui.Named<Label>(options, "nameValueLabel").Text));
            // Both prompts open with Ann, so a blank reply does not overwrite the name.
            Assert.Equal(new[] { "Ann", "Ann" }, asked);

            await Ui.Tap(options, "Edit");
            // The third prompt takes the null reply.
            await Ui.WaitUntil(() => answers.Count == 0);
            // Leaves time for any late write before checking the name is kept.
            await Task.Delay(200);
            Assert.Equal("Bob", Settings.PlayerName);
        }

        [Fact]
        public async Task AboutShowsVersionComposesMailAndOpensLinks()
        {
            await Ui.Home();
            await Ui.Tap(await Ui.WaitForPage<HomePage>(), "About");
            var about = await Ui.WaitForPage<AboutPage>();
            string version = await Ui.On(() => Ui.Named<Label>(about, "versionLabel").Text);
            // The version label ends with the app version text.
            Assert.EndsWith(" ver. 4.0.7", version);

            // Contact composes a mail.
            await Ui.Tap(about, "Contact");
            await Ui.On(() =>
            {
                // Taps every label that has a tap gesture, through its first recognizer, to open
                // its link.
                foreach (var label in Ui.Descendants(about).OfType<Label>().Where(l => l.GestureRecognizers.Any()))
                    ((TapGestureRecognizer)label.GestureRecognizers[0]).SendTapped(label);
            });
            // The mail's subject is the version label's text; each link opens in the browser.
            await Ui.WaitUntil(() => DeviceRequests.Log.Contains("[email] to android.feedback@support.example subject " + version)
                && DeviceRequests.Log.Contains("[browser] https://www.site.example/terms-and-conditions")
                && DeviceRequests.Log.Contains("[browser] https://www.site.example/app-privacy-policy"));

            await Ui.Back(about);
            await Ui.WaitForPage<HomePage>();
        }

        [Fact]
        public async Task CodeJoinsTheRoomAndOpensTheNextMissingStep()
        {
            await Ui.Home();
            // No name stored, so joining leads to NamePage.
            Settings.PlayerName = null;
            // NewCode makes a fresh room code for each join.
            string code = await app.NewCode();
            await app.EnterCode(code);
            await Ui.WaitForPage<NamePage>();
            // The server logs the join request with the code.
            Assert.Contains(app.ServerLog, l => l.Contains("ChatCode") && l.Contains("\"code\":\"" + code + "\""));
            // After joining, the app sends status 2 for the room it got.
            Assert.Contains(app.ServerLog, l => l.Contains("\"roomId\":\"" + Settings.RoomId + "\",\"status\":2"));

            await Ui.Home();
            Settings.PlayerName = "Ann";
            // A name but no age answer leads to AgePage.
            Settings.IsOver13 = "";
            await app.EnterCode(await app.NewCode());
            await Ui.WaitForPage<AgePage>();

            await Ui.Home();
            // Any stored age answer, even "no", skips AgePage and opens PlayersPage.
            Settings.IsOver13 = "no";
            await app.EnterCode(await app.NewCode());
            await Ui.WaitForPage<PlayersPage>();
        }

        [Fact]
        public async Task UnknownCodeAndStartedMatchAreRefused()
        {
            await Ui.Home();
            // "0" is not an issued code, so the join is refused with Not found.
            await app.EnterCode("0");
            await Ui.WaitUntil(() => Forms.Shown.Contains("Not found"));
            await Ui.WaitUntil(() => app.Analytics.Events.Contains("draratec_qr_code_status status=NotFound"));

            string code = await app.NewCode();
            await using var screen = await Peer.Connect();
            await screen.Send(new ChatCode { Code = code });
            // The peer joins the code's room and reads its room id.
            string room = (await screen.WaitFor("ChatStatus")).GetProperty("roomId").GetString();
            // A game config in the room means its match has begun.
            await screen.Send(new GameConfig { RoomId = room });
            await Task.Delay(300);
            await Ui.Home();
            await app.EnterCode(code);
            // Joining a room whose match has begun is refused, and the app stays on
            // ConnectionPage.
            await Ui.WaitUntil(() => Forms.Shown.Contains("Forbidden"));
            Assert.IsType<ConnectionPage>(await Ui.On(() => Ui.Top()));
        }

        [Fact]
        public async Task NotConnectedOffersRetryUntilCancel()
        {
            await Ui.Home();
            int events = app.Analytics.Events.Count(e => e == "draratec_enabled_internet_connection");
            int alerts = Forms.Shown.Count(t => t == "Not connected");
            var answers = new Queue<bool>(new[] { true, false });
            // The first Not connected alert is answered Retry and the second Cancel; other alerts
            // get their default answer.
            Forms.AnswerAlert = a => a.Title == "Not connected" ? answers.Dequeue() : Forms.DefaultAlertAnswer(a);
            App.Socket.Disconnect();
            // Waits until the drop is seen before tapping Play.
            await Ui.WaitUntil(() => !App.Socket.Connected());
            try
            {
                await Ui.Tap(await Ui.WaitForPage<HomePage>(), "Play");
                await Ui.WaitUntil(() => app.Analytics.Events.Count(e => e == "draratec_enabled_internet_connection") == events + 1);
                // Two alerts: the first one and the one after Retry.
                Assert.Equal(alerts + 2, Forms.Shown.Count(t => t == "Not connected"));
            }
            finally
            {
                // Reconnects even when an assert fails, so later tests find the socket up.
                App.Socket.Connect();
                await Ui.WaitUntil(() => App.Socket.Connected());
            }
        }

        [Fact]
        public async Task LinkOnTheShortHostSendsItsCode()
        {
            await Ui.Home();
            Settings.PlayerName = null;
            string code = await app.NewCode();
            // A link on the short host with the code in its c parameter; Ui.On returns the push's
            // task, hence the double await.
            await await Ui.On(() => Application.Current.MainPage.Navigation.PushAsync(new ConnectionPage("http://" + Constants.SHORT_URL + "?c=" + code)));
            await Ui.WaitForPage<NamePage>(20);
            // The server received the code taken from the link.
            Assert.Contains(app.ServerLog, l => l.Contains("\"code\":\"" + code + "\""));
        }

        [Fact]
        public async Task InviteJoinsTheFriendsMatchWithoutAScreen()
        {
            string code = await app.NewCode();
            await using var friend = await Peer.Connect();
            await friend.Send(new ChatCode { Code = code });
            string room = (await friend.WaitFor("ChatStatus")).GetProperty("roomId").GetString();
            // The friend looks for a match inside its room.
            await friend.Send(new ChatStatus { RoomId = room, Status = Status.Look });
            await Task.Delay(300);

            await Ui.Home();
            Settings.PlayerName = "Ann";
            Settings.IsOver13 = "yes";
            // EnterCode returns the ConnectionPage it opened.
            var connection = await app.EnterCode(code);
            await Ui.WaitUntil(() => Forms.Shown.Contains("Joined"));
            // Joining a friend's room offers to play without a screen.
            await Ui.WaitUntil(() => Ui.Named<Button>(connection, "noScreen").IsVisible);
            // The room the friend is in is kept as the invited room.
            Assert.Equal(room, Settings.InvitedRoomId);

            int sent = app.FromApp.Length;
            await Ui.Tap(connection, "Play without a screen");
            await Ui.WaitForPage<PlayersPage>();
            // Playing without a screen logs its own event.
            Assert.Contains("draratec_go_with_qr_code_scan", app.Analytics.Events);

            // The friend was waiting in the room, so the invited phone joins its match.
            var game = await Ui.WaitForPage<GamePage>(20);
            // The invited phone joins the friend's room as client.
            Assert.Equal(("client", room), (Settings.Role, Settings.RoomId));
            // The friend is told a match was found.
            await friend.WaitFor("ChatStatus", m => m.GetProperty("status").GetInt32() == (int)Status.Found);
            // The app sends status 11 once paired.
            await app.WaitForApp("\"status\":11", 15, sent);
            await Ui.Exit(game);
        }

        [Fact]
        public async Task NamePageStoresANonBlankNameAndBackLeavesTheRoom()
        {
            await Ui.Home();
            Settings.PlayerName = null;
            Settings.IsOver13 = "yes";
            // No name, so joining opens NamePage.
            await app.EnterCode(await app.NewCode());
            var name = await Ui.WaitForPage<NamePage>();
            string room = Settings.RoomId;

            await Ui.On(() => Ui.Named<Entry>(name, "nameEntry").Text = " ");
            await Ui.Tap(name, "OK");
            await Task.Delay(300);
            // A blank name is refused and NamePage stays.
            Assert.Same(name, await Ui.On(() => Ui.Top()));
            Assert.Null(Settings.PlayerName);

            await Ui.On(() => Ui.Named<Entry>(name, "nameEntry").Text = "Cy");
            await Ui.Tap(name, "OK");
            var age = await Ui.WaitForPage<AgePage>();
            // A non-blank name is stored and AgePage follows.
            Assert.Equal("Cy", Settings.PlayerName);

            await Ui.Back(age);
            await Ui.WaitForPage<HomePage>();
            // Back from AgePage returns home and sends status 9 for the room.
            await app.WaitForApp("\"roomId\":\"" + room + "\",\"status\":9");
        }

        [Fact]
        public async Task AgeBracketsStoreOver13()
        {
            // Cases: 4-12 stores "no", while 13-17 and 80-99 store "yes".
            foreach (var (bracket, over13) in new[] { ("4-12", "no"), ("13-17", "yes"), ("80-99", "yes") })
            {
                await Ui.Home();
                Settings.PlayerName = "Ann";
                // An empty answer makes AgePage appear.
                Settings.IsOver13 = "";
                await app.EnterCode(await app.NewCode());
                var age = await Ui.WaitForPage<AgePage>();
                await Ui.Tap(age, bracket);
                await Ui.WaitForPage<PlayersPage>();
                Assert.Equal(over13, Settings.IsOver13);
            }
        }

        [Fact]
        public async Task PlayersShowsButtonsByTutorialRoomAndInvite()
        {
            // Starts false to show that opening PlayersPage without a tutorial sets it.
            Settings.IsPlayerServes = false;
            var players = await app.ToPlayers(tutorial: true);
            // With a tutorial pending, only Tutorial shows.
            Assert.Equal(new[] { true, false, false, false }, new[] { await Visible(players, "tutorialButton"), await Visible(players, "botButton"), await Visible(players, "shareButton"), await Visible(players, "lookButton") });
            Assert.False(Settings.IsPlayerServes);

            players = await app.ToPlayers(tutorial: false);
            // Without a tutorial, every match button and Cancel show.
            Assert.Equal(new[] { false, true, true, true, true }, new[] { await Visible(players, "tutorialButton"), await Visible(players, "botButton"), await Visible(players, "shareButton"), await Visible(players, "lookButton"), await Visible(players, "cancelButton") });
            Assert.True(Settings.IsPlayerServes);

            // No room, an invited room and a tutorial pending together leave only the look button.
            Settings.RoomId = string.Empty;
            Settings.InvitedRoomId = "invited";
            Settings.HasTutorial = true;
            int sent = app.FromApp.Length;
            players = await Ui.On(() => new PlayersPage());
            Assert.Equal(new[] { false, false, false, true, false }, new[] { await Visible(players, "tutorialButton"), await Visible(players, "botButton"), await Visible(players, "shareButton"), await Visible(players, "lookButton"), await Visible(players, "cancelButton") });
            Assert.False(Settings.IsPlayerServes);
            // Cancel is clicked directly on the page built here.
            await Ui.On(() => Ui.Button(players, "Cancel").SendClicked());
            // Cleared so later tests do not join the invited room.
            Settings.InvitedRoomId = string.Empty;
            await app.WaitForApp("\"status\":11", 15, sent);
        }

        [Fact]
        public async Task SingleOpensTheGameOfTheCurrentRound()
        {
            // Round 2's computer must be the one shown.
            Settings.Round = 2;
            var players = await app.ToPlayers(tutorial: false);
            await Ui.Tap(players, "Single");
            var game = await Ui.WaitForPage<GamePage>();
            await Ui.WaitUntil(() => Ui.Named<Label>(game, "compNameText").Text == Constants.ROUND_CONFIGS[2].CompName);
            await Ui.Exit(game);
        }

        [Fact]
        public async Task MultiplayerPairsWithAnotherLooker()
        {
            // HostMatch pairs the app with a looking peer.
            var (game, other) = await app.HostMatch();
            await using var _ = other;
            Assert.Equal(("private", "server"), (Settings.GameMode, Settings.Role));
            // The peer's status message names the room the app stored.
            Assert.Equal((await other.WaitFor("ChatStatus")).GetProperty("roomId").GetString(), Settings.RoomId);
            // The host's match starts 6 s after the page opens, and leaving before that does not stop it.
            await other.WaitFor("GameConfig");
            // Exiting after the config arrived still tells the peer the host left.
            await Ui.Exit(game);
            await other.WaitFor("ChatStatus", m => m.GetProperty("status").GetInt32() == (int)Status.Leave);
        }

        [Fact]
        public async Task LookingEndsWithUnlookOnCancelOrAfterFiveTries()
        {
            var players = await app.ToPlayers(tutorial: false);
            await Ui.Tap(players, "Multiplayer");
            // Looking hides the menu buttons.
            Assert.False(await Visible(players, "buttons"));
            int sent = app.FromApp.Length;
            await Ui.Tap(players, "Cancel");
            // Cancel sends status 11 and the buttons return.
            await app.WaitForApp("\"status\":11", 10, sent);
            await Ui.WaitUntil(() => Ui.Named<VisualElement>(players, "buttons").IsVisible);

            // With no room, looks are sent with a null room id.
            Settings.RoomId = string.Empty;
            players = await Ui.On(() => new PlayersPage());
            int looks = app.FromApp.Count(l => l.Contains("\"roomId\":null,\"status\":10"));
            int unlooks = app.FromApp.Count(l => l.Contains("\"roomId\":\"\",\"status\":11"));
            await Ui.On(() => Ui.Button(players, "Multiplayer").SendClicked());
            // After the looks run out an unlook goes out with an empty room id; 40 seconds covers
            // the tries.
            await Ui.WaitUntil(() => app.FromApp.Count(l => l.Contains("\"roomId\":\"\",\"status\":11")) > unlooks, 40);
            // Exactly five looks are sent before giving up.
            Assert.Equal(looks + 5, app.FromApp.Count(l => l.Contains("\"roomId\":null,\"status\":10")));
            await Ui.WaitUntil(() => Ui.Named<VisualElement>(players, "buttons").IsVisible);
        }

        [Fact]
        public async Task WithFriendSharesTheLinkAndLooksInTheRoom()
        {
            var players = await app.ToPlayers(tutorial: false);
            string code = Settings.ChatCode;
            await Ui.Tap(players, "With friend");
            // The shared text names the player and carries the room code in its link.
            await Ui.WaitUntil(() => DeviceRequests.Log.Any(l => l.StartsWith("[share] Play ") && l.EndsWith(" with Ann https://pingpong.example?c=" + code)));
            // The label gives the short link with the code as its path.
            Assert.Equal("Share with friend URL: http://" + Constants.SHORT_URL + "/" + code, await Ui.On(() => Ui.Named<Label>(players, "lookingLabel").Text));
            // The app looks for a match inside its own room.
            await app.WaitForApp("\"roomId\":\"" + Settings.RoomId + "\",\"status\":10");
            int sent = app.FromApp.Length;
            await Ui.Tap(players, "Cancel");
            await app.WaitForApp("\"status\":11", 10, sent);
        }

        [Fact]
        public async Task TermsPageStoresTheAgreement()
        {
            await Ui.Home();
            Settings.TermsAndConditionsAgree = false;
            var terms = new TermsAndConditionsPage();
            await await Ui.On(() => Application.Current.MainPage.Navigation.PushModalAsync(terms));
            // Back is handled and blocked: the call returns true and the page stays.
            Assert.True(await Ui.On(() => terms.SendBackButtonPressed()));
            Assert.Same(terms, await Ui.On(() => Ui.Top()));

            // Agreeing stores the answer and returns home.
            await Ui.Tap(terms, "I agree");
            await Ui.WaitForPage<HomePage>();
            Assert.True(Settings.TermsAndConditionsAgree);
            Assert.Contains("draratec_tac_agreed", app.Analytics.Events);
        }

        [Fact]
        public async Task PrivacyPageStoresTheAgeAnswerAndAgreement()
        {
            await Ui.Home();
            Settings.IsOver13 = "yes";
            Settings.PrivacyPolicyAgree = false;
            var privacy = new PrivacyPolicyPage();
            await await Ui.On(() => Application.Current.MainPage.Navigation.PushModalAsync(privacy));
            // The box starts checked from the stored "yes".
            Assert.True(await Ui.On(() => Ui.Named<CheckBox>(privacy, "iAm13").IsChecked));
            // Back is blocked here too.
            Assert.True(await Ui.On(() => privacy.SendBackButtonPressed()));

            await Ui.On(() => Ui.Named<CheckBox>(privacy, "iAm13").IsChecked = false);
            await Ui.Tap(privacy, "I agree");
            await Ui.WaitForPage<HomePage>();
            // An unchecked box stores "no".
            Assert.Equal("no", Settings.IsOver13);
            Assert.True(Settings.PrivacyPolicyAgree);
            // The age event is logged before the privacy event.
            Assert.Equal(new[] { "draratec_13_disagreed", "draratec_privacy_agreed" }, app.Analytics.Events.Where(e => e.StartsWith("draratec_13_") || e == "draratec_privacy_agreed").TakeLast(2));
        }

        [Fact]
        public async Task SocketServiceCalls()
        {
            var socket = App.Socket;
            // The current token, put back after the checks.
            string token = socket.GetToken();
            Assert.True(socket.Connected());
            // The user id is the socket client's id.
            Assert.Equal(socket.socket.Id, socket.GetUserId());

            socket.SetToken("other");
            // SetToken also writes Settings.SocketToken.
            Assert.Equal(("other", "other"), (socket.GetToken(), Settings.SocketToken));
            // ResetToken goes back to the socket's token field.
            socket.ResetToken();
            Assert.Equal(socket.token, socket.GetToken());
            socket.SetToken(token);

            socket.EmitMessage(new ChatStatus { RoomId = "emitted", Status = Status.Init });
            // An emitted message shows up among the app's messages.
            await app.WaitForApp("\"roomId\":\"emitted\"");

            socket.Disconnect();
            await Ui.WaitUntil(() => !socket.Connected());
            socket.Connect();
            await Ui.WaitUntil(() => socket.Connected());
            // Reconnecting sends the stored token to the server.
            Assert.Contains(app.ServerLog, l => l.EndsWith("token=" + token));
        }

        [Fact]
        public async Task ChatSocketUsesTheChatNamespaceOfTheSameClient()
        {
            var chat = App.ChatSocket;
            var messages = new List<string>();
            int connected = 0, disconnected = 0;
            // Counts every event the chat socket raises during the test.
            chat.OnMessageHandler += (s, m) => messages.Add(m);
            chat.OnConnectedHandler += (s, e) => connected++;
            chat.OnDisconnectedHandler += (s, e) => disconnected++;
            try
            {
                chat.SetToken("request");
                Assert.Equal("request", chat.GetToken());
                // Connecting switches the shared client to the chat namespace.
                await chat.Connect();
                await Ui.WaitUntil(() => connected > 0 && messages.Any(m => m.Contains("AuthToken")));
                Assert.Equal("/chat", App.Socket.socket.Namespace);
                // The server logs the chat connection with the requested token.
                Assert.Contains(app.ServerLog, l => l == "/chat connected " + chat.GetUserId() + " token=request");

                chat.EmitMessage(new ChatStatus { RoomId = "chat", Status = Status.Init });
                await Ui.WaitUntil(() => app.ServerLog.Any(l => l.StartsWith("/chat <- ") && l.Contains("\"roomId\":\"chat\"")));
                chat.ResetToken();
                // ResetToken keeps the token set for the chat socket.
                Assert.Equal("request", chat.GetToken());

                chat.Disconnect();
                await Ui.WaitUntil(() => disconnected > 0);
            }
            finally
            {
                // Puts the shared client back on /auth for the other tests, with the app's handler.
                var socket = App.Socket;
                // If the chat token was written to Settings, the socket's own token field is used
                // instead.
                socket.SetToken(Settings.SocketToken == "request" ? socket.token : Settings.SocketToken);
                // Points the shared client back at /auth.
                socket.socket.ServerUri = new Uri(Constants.BACKEND_URL + "/auth");
                // Registers the message handler again by calling the private OnMessage with the
                // payload as a string.
                socket.socket.On("message", r => typeof(SocketService).GetMethod("OnMessage", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).Invoke(socket, new object[] { r.GetValue<string>() }));
                if (socket.Connected())
                    socket.Disconnect();
                await Ui.WaitUntil(() => !socket.Connected());
                // Reconnects so the next test starts connected on /auth.
                socket.Connect();
                await Ui.WaitUntil(() => socket.Connected());
            }
        }
    }
}
