/*
 * Drives the page where a player joins a match by a scanned link or a typed code. A link or code
 * is checked against the short host, and when the socket is connected its code and token are sent
 * to the server. The server's ChatStatus replies come back through the socket message event, which
 * is subscribed only while the page is visible, and each reply leads to an alert or, on
 * authentication, to navigation. Navigation goes to the name page, the age page or the players
 * page, depending on which settings are still empty.
 */
using System;
using System.Text.Json;
using System.Threading.Tasks;
using draratec.Converters;
using draratec.Models;
using draratec.Services;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using Constants = draratec.Constants;

namespace draratec.Pages
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ConnectionPage : ContentPage
    {
        public ConnectionPage(string url = "")
        {
            InitializeComponent();
            // A link passed in is read after a fixed three-second delay on the main thread;
            // otherwise only the connection check runs, and its result is not awaited.
            if (!string.IsNullOrEmpty(url))
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(3000);
                    await ReadText(url);
                });
            }
            else
            {
                CheckConnection();
            }
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
            // The subscription is paired with the removal in OnDisappearing, so replies are
            // handled only while this page is on screen.
            App.Socket.OnMessageHandler += Socket_OnMessageHandlerAsync;
        }
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
        }

        /// <summary>
        /// Each Retry calls this method again, so the alert repeats until the socket reports
        /// connected or the user picks Cancel. The analytics event is logged once for each Retry
        /// level as the calls unwind.
        /// </summary>
        async Task<bool> CheckConnection()
        {
            bool isConnected = App.Socket.Connected();
            if (!isConnected)
            {
                bool retry = await DisplayAlert("Not connected", "You are not connected to the server. Check your internet connection.", "Retry", "Cancel");
                if (retry)
                {
                    isConnected = await CheckConnection();
                    IFirebaseAnalyticsService analytics = DependencyService.Get<IFirebaseAnalyticsService>();
                    analytics?.LogEvent("draratec_enabled_internet_connection");
                }
            }
            return isConnected;
        }

        void Socket_OnMessageHandlerAsync(object sender, string e)
        {
            // The reply is first read as a plain Message only to get its TypeName, then read again
            // in full as a ChatStatus. Messages of any other type are ignored.
            Message message = JsonSerializer.Deserialize<Message>(e);

            if (message.TypeName == "ChatStatus")
            {
                ChatStatus status = JsonSerializer.Deserialize<ChatStatus>(e);
                switch (status.Status)
                {
                    // Authentication stores the room and navigates with a null sender, which GoTo
                    // logs as a join made without a scan.
                    case Status.Authenticated:
                        Settings.RoomId = status.RoomId;
                        GoTo(null, null);
                        break;
                    case Status.Declined:
                        // Alerts are queued to the main thread because this handler runs from the
                        // socket event.
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Forbidden", "The match has already sarted", "Ok");
                        });
                        break;
                    case Status.NotFound:
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Not found", "The match was not found", "Ok");
                        });
                        break;
                    case Status.Found:
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Found", "The match was found", "Ok");
                        });
                        break;
                    // Look stores the room as the invited room rather than the joined room, then
                    // shows the noScreen element.
                    case Status.Look:
                        Settings.InvitedRoomId = status.RoomId;
                        Device.BeginInvokeOnMainThread(async () =>
                        {
                            await DisplayAlert("Joined", "Joined the match", "OK");
                            noScreen.IsVisible = true;
                        });
                        break;
                    case Status.Joined:
                        break;
                }
                // Every ChatStatus, including Joined, is logged with its status name.
                IFirebaseAnalyticsService analytics = DependencyService.Get<IFirebaseAnalyticsService>();
                analytics?.LogEvent("draratec_qr_code_status", "status", status.Status.ToString());
            }
        }

        void GoTo(object sender, EventArgs args)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // The first empty setting decides the target: the name is checked before the age
                // flag, and the players page opens only when both are set.
                if (string.IsNullOrWhiteSpace(Settings.PlayerName))
                {
                    await Navigation.PushAsync(new NamePage(), false);
                }
                else if (string.IsNullOrEmpty(Settings.IsOver13))
                {
                    await Navigation.PushAsync(new AgePage(), false);
                }
                else
                {
                    await Navigation.PushAsync(new PlayersPage(), false);
                }
            });
            // Unsubscribing here stops later socket replies from driving navigation a second time.
            App.Socket.OnMessageHandler -= Socket_OnMessageHandlerAsync;
            IFirebaseAnalyticsService analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            if (sender != null)
            {
                analytics?.LogEvent("draratec_go_with_qr_code_scan");
            }
            else
            {
                analytics?.LogEvent("draratec_go_without_qr_code_scan");
            }
        }

        async Task<bool> ReadText(string text)
        {
            bool isValid = false;
            Uri uri;
            try
            {
                uri = new Uri(text);
            }
            catch
            {
                uri = null;
            }
            // Only an absolute URI whose host is the short URL counts as valid, so text that fails
            // to parse is rejected without an exception.
            if (uri != null && uri.Host == Constants.SHORT_URL)
            {
                isValid = true;
                bool isConnected = await CheckConnection();
                if (isConnected)
                {
                    // Only a query that starts with the key is read: for example, "?c=AB12" gives
                    // Code "AB12" and Token null.
                    ChatCode chatCode = new ChatCode
                    {
                        Code = uri.Query.IndexOf("?c=") != -1 ? uri.Query.Substring("?c=".Length) : null,
                        Token = uri.Query.IndexOf("?t=") != -1 ? uri.Query.Substring("?t=".Length) : null
                    };
                    Settings.ChatCode = chatCode.Code;
                    App.Socket.EmitMessage(chatCode);
                }
            }
            return isValid;
        }

        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            // Returning true consumes the hardware back press, so only the handler below decides
            // where to go.
            return true;
        }

        async void BackButton_ClickedAsync(object sender, EventArgs e)
        {
            if (Navigation.NavigationStack.Count == 0)
            {
                await Navigation.PopToRootAsync(false);
            }
            else
            {
                // A new navigation root replaces the current page stack with the home page.
                Application.Current.MainPage = new NavigationPage(new HomePage());
            }
        }

        void codeButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                // Typed codes are wrapped in the same link form as a scan, so ReadText validates
                // both the same way.
                string url = "http://" + Constants.SHORT_URL + "?c=" + codeEntry.Text;
                IFirebaseAnalyticsService analytics = DependencyService.Get<IFirebaseAnalyticsService>();
                analytics?.LogEvent("draratec_code_submitted");
                bool isValid = await ReadText(url);
                if (!isValid)
                {
                    await DisplayAlert("Wrong QR code", "Scanned code isn't from " + Constants.SHORT_URL, "Ok");
                    analytics?.LogEvent("draratec_wrong_code_submitted");
                }
            });
        }
    }
}
