/*
 * Runs the screen shown before a match: it starts a single game with a preset round, or searches
 * for a private opponent over the app's shared socket. The constructor sets single-game defaults
 * in Settings, chooses which buttons to show and subscribes to socket messages. An invited room id
 * starts a search straight away. Look, Share and the invitation all go through InitLookForGames,
 * which sets the looking flag and starts the polling loop in LookForGames. The flag is cleared by
 * a Found or Created reply, the try limit, Cancel or Back, and every path that navigates away
 * first unsubscribes the message handler.
 */
using draratec.Models;
using Plugin.XamarinAppRating;
using System;
using System.Text.Json;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class PlayersPage : ContentPage
    {
        public PlayersPage()
        {
            InitializeComponent();

            // Single is the starting mode, and a matching ChatStatus reply later switches it to
            // private.
            Settings.GameMode = "single";
            // A role is given only by a Found or Created reply, so an earlier private match's role
            // does not carry into a single game.
            Settings.Role = string.Empty;

            // The tutorial layout appears only when a tutorial is pending and the page was not
            // opened from an invitation, so an invited player always sees the normal buttons.
            if (Settings.HasTutorial && string.IsNullOrEmpty(Settings.InvitedRoomId))
            {
                tutorialButton.IsVisible = true;
                botButton.IsVisible = false;
                shareButton.IsVisible = false;

                visualNotice.IsVisible = true;
            }
            else
            {
                lookButton.IsVisible = true;
                shareButton.IsVisible = true;
                botButton.IsVisible = true;
                tutorialButton.IsVisible = false;

                // This flips on every non-tutorial visit, so the serving side alternates between
                // visits: true becomes false, then true again.
                Settings.IsPlayerServes = !Settings.IsPlayerServes;
            }

            // The handler added here is removed by each navigation away from the page.
            App.Socket.OnMessageHandler += Socket_OnMessageHandlerAsync;

            // Without a room id there is nothing to cancel or share. This step runs after the
            // branch above, so it overrides the visibility set there.
            if (string.IsNullOrEmpty(Settings.RoomId))
            {
                cancelButton.IsVisible = false;
                botButton.IsVisible = false;
                shareButton.IsVisible = false;
            }

            if (!string.IsNullOrEmpty(Settings.InvitedRoomId))
            {
                // The search is started without awaiting it, so the constructor returns while
                // polling goes on.
                InitLookForGames(Settings.InvitedRoomId, 179);
            }
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
        }

        /// <summary>
        /// Found makes this player the server and Created makes it the client. Both store the room
        /// id, and navigation is posted to the main thread.
        /// </summary>
        private void Socket_OnMessageHandlerAsync(object sender, string e)
        {
            var message = JsonSerializer.Deserialize<Message>(e);
            if (message.TypeName == "ChatStatus")
            {
                var chatStatus = JsonSerializer.Deserialize<ChatStatus>(e);
                // A reply is acted on only while a search is running, so a late reply after Cancel
                // or the try limit changes nothing.
                if (chatStatus.Status == Status.Found && looking)
                {
                    // The flag is cleared at once, so the polling loop sends no further Look
                    // requests.
                    looking = false;
                    Settings.RoomId = chatStatus.RoomId;
                    Settings.GameMode = "private";
                    Settings.Role = "server";
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Settings.ChatCode = string.Empty;
                        Settings.InvitedRoomId = string.Empty;
                        App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
                        looking = false;
                        await Navigation.PushAsync(new GamePage(null), false);
                    });
                }
                else if (chatStatus.Status == Status.Created && looking)
                {
                    looking = false;
                    Settings.RoomId = chatStatus.RoomId;
                    Settings.GameMode = "private";
                    Settings.Role = "client";

                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        Settings.ChatCode = string.Empty;
                        Settings.InvitedRoomId = string.Empty;
                        App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
                        looking = false;
                        await Navigation.PushAsync(new GamePage(null), false);
                    });
                }

                DependencyService.Get<draratec.Services.IFirebaseAnalyticsService>()?.LogEvent("draratec_qr_code_status", "multiplayer", "joined");
            }
        }

        private void Play_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                Settings.ChatCode = string.Empty;
                Settings.InvitedRoomId = string.Empty;
                App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
                looking = false;
                // Settings.Round indexes the round configuration for the local game, while private
                // games pass null.
                await Navigation.PushAsync(new GamePage(Constants.ROUND_CONFIGS[Settings.Round]), false);
            });
        }

        private async void Look_Clicked(object sender, EventArgs e)
        {
            // An empty room id is sent as a null RoomId in each Look request.
            await InitLookForGames(string.Empty, 5);
        }

        private async Task InitLookForGames(string roomId, int tries)
        {
            looking = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                indicator.IsVisible = true;
                buttons.IsVisible = false;
            });

            // The counter is reset here, so every new search gets its full number of tries.
            lookingTries = 0;
            await LookForGames(roomId, tries);
        }

        /// <summary>
        /// Recursive polling loop: each pass waits 5 seconds, sends one Look request if still
        /// looking, then calls itself; it only stops once looking is cleared by the try limit,
        /// Cancel, Back, or a ChatStatus reply. With 179 tries this keeps polling for about 15
        /// minutes, with 5 tries about 25 seconds.
        /// </summary>
        private async Task LookForGames(string roomId, int tries)
        {
            if (looking)
            {
                await Task.Delay(5000);
                // Cancel, Back or a reply during the wait ends the search, so no Look follows it.
                if (looking)
                {
                    App.Socket.EmitMessage(new ChatStatus { RoomId = string.IsNullOrEmpty(roomId) ? null : roomId, Status = Status.Look });
                }
                lookingTries++;

                // With tries = 5, the fifth pass brings lookingTries to 5 and clears looking. The
                // next call then takes the else branch.
                if(lookingTries >= tries)
                {
                    looking = false;
                }

                await LookForGames(roomId, tries);
            }
            else
            {
                // Unlook carries Settings.RoomId, not the roomId the search used.
                App.Socket.EmitMessage(new ChatStatus { RoomId = Settings.RoomId, Status = Status.Unlook });
                Device.BeginInvokeOnMainThread(() =>
                {
                    indicator.IsVisible = false;
                    buttons.IsVisible = true;
                    // This restores the label text that Share replaced.
                    lookingLabel.Text = "Looking for players...";
                });
            }
        }

        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            // Returning true suppresses the default back navigation. The handler pops to the root
            // instead.
            return true;
        }

        private async void BackButton_ClickedAsync(object sender, EventArgs e)
        {
            // Leave is sent before RoomId is cleared, so the message still names the room.
            App.Socket.EmitMessage(new ChatStatus { RoomId = Settings.RoomId, Status = Status.Leave });
            Settings.ChatCode = string.Empty;
            Settings.InvitedRoomId = string.Empty;
            Settings.RoomId = string.Empty;
            App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
            looking = false;
            await Navigation.PopToRootAsync(false);
        }

        #region multiplayer
        private async void Share_Clicked(object sender, EventArgs e)
        {
            ShareTextRequest request = new ShareTextRequest
            {
                Uri = $"https://pingpong.example?c={Settings.ChatCode}",
                Title = $"Play Ping Pong 5D with {Settings.PlayerName}"
            };

            await Share.RequestAsync(request);

            // The label shows the short link while the search runs and is reset when the search
            // ends.
            lookingLabel.Text = $"Share with friend URL: http://{Constants.SHORT_URL}/{Settings.ChatCode}";

            // The search runs in the player's own room for up to 179 tries once the share sheet
            // returns.
            await InitLookForGames(Settings.RoomId, 179);
        }

        private async void CancelButton_ClickedAsync(object sender, EventArgs e)
        {
            // Only the flag is cleared here. The loop sees it after its current delay, then sends
            // Unlook and restores the buttons.
            looking = false;
        }
        #endregion
        #region properties
        /// <summary>
        /// This flag is shared by the message handler, the polling loop and the buttons.
        /// </summary>
        bool looking;
        int lookingTries;
        #endregion
    }
}
