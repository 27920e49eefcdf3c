/*
 * Sets up the app shell: a home page inside a navigation stack, one shared SocketService built
 * lazily from the stored token, and a handler for server messages. Lifecycle hooks start crash and
 * analytics reporting, log retention events, show a one-time disclaimer, count starts, and stop or
 * restart the looping theme sound and the socket as the app sleeps and resumes. Server messages
 * can swap the socket token, force an update page, or forward key/value data to analytics.
 */
using draratec.Models;
using draratec.Pages;
using draratec.Services;
using Microsoft.AppCenter;
using Microsoft.AppCenter.Analytics;
using Microsoft.AppCenter.Crashes;
using System;
using System.Text.Json;
using System.Collections.Generic;
using Xamarin.Essentials;
using Xamarin.Forms;

[assembly: ExportFont("OCRAEXT.ttf", Alias = "OCRAEXT")]
[assembly: ResolutionGroupName("Xamarin")]
namespace draratec
{
    public partial class App : Application
    {
        /// <summary>
        /// Backing field for Socket, created on first access, so the constructor's Socket.Connect
        /// call is what builds it.
        /// </summary>
        static SocketService socket;
        static ChatSocketService chatSocket;
        /// <summary>
        /// Public lifecycle flag: true from OnSleep until the next OnStart or OnResume.
        /// </summary>
        public static bool sleeping = false;

        public App()
        {
            InitializeComponent();
            MainPage = new NavigationPage(new HomePage());
            Socket.Connect();
            Socket.OnMessageHandler += Socket_OnMessageHandler;
        }

        protected override void OnStart()
        {
            AppCenter.Start("ios={ios-app-secret};android={android-app-secret};",
                typeof(Analytics), typeof(Crashes));

            sleeping = false;

            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();

            var audio = DependencyService.Get<IAudio>();
            audio.Play("sounds/themeFirstPart.wav", true);

            // Skipped on the very first run, when no start time has been stored yet.
            if (Settings.LastAppStart != DateTime.MinValue)
            {
                // The branches form one else-if chain, so at most one retention event is logged
                // per start; e.g. with the last start eight days ago and the 1-day flag unset, the
                // 1-day event is logged, not the 7-day one.
                if (Settings.LastAppStart.Date == DateTime.Now.Date && !Settings.Has0DayRetention)
                {
                    Settings.Has0DayRetention = true;
                    analytics?.LogEvent("draratec_0_day_retention");
                }
                else if (Settings.LastAppStart.Date < DateTime.Now.Date && !Settings.Has1DayRetention)
                {
                    Settings.Has1DayRetention = true;
                    analytics?.LogEvent("draratec_1_day_retention");
                }
                else if (Settings.LastAppStart.AddDays(7) < DateTime.Now && !Settings.Has7DaysRetention)
                {
                    Settings.Has7DaysRetention = true;
                    analytics?.LogEvent("draratec_7_days_retention");
                }
                else if (Settings.LastAppStart.AddDays(30) < DateTime.Now && !Settings.Has30DaysRetention)
                {
                    Settings.Has30DaysRetention = true;
                    analytics?.LogEvent("draratec_30_days_retention");
                }
            }
            // Stored after the checks so they compare against the previous start rather than this
            // one.
            Settings.LastAppStart = DateTime.Now;


            if (!Settings.TermsAndConditionsAgree)
            {
                MainPage.DisplayAlert("Disclaimer",
                    "For the purposes of this Disclaimer: Company" +
                    "(referred to as either \"the Company\", \"We\", \"Us\" or \"Our\" in this Disclaimer) refers to" +
                    " Ping Pong 5D. Service refers to the Application. In no event shall the Company be liable" +
                    " for any special, direct, indirect, consequential, or incidental damages or any damages" +
                    " whatsoever, whether in an action of contract, negligence or other tort, arising out of or" +
                    " in connection with the use of the Service or the contents of the Service. The Company" +
                    " reserves the right to make additions, deletions, or modifications to the contents on" +
                    " the Service at any time without prior notice.", "I agree");

                // DisplayAlert is not awaited, so this flag is stored as soon as the alert is
                // shown; once stored, the alert is not shown again.
                Settings.TermsAndConditionsAgree = true;
            }

            Settings.AppStarts += 1;
        }

        protected override void OnSleep()
        {
            sleeping = true;
            var audio = DependencyService.Get<IAudio>();
            audio.Stop();
        }

        protected override void OnResume()
        {
            sleeping = false;
            // Reconnects only when the socket reports it is down, so a resume does not open a
            // second connection.
            if (!Socket.Connected())
            {
                Socket.Connect();
            }
            var audio = DependencyService.Get<IAudio>();
            audio.Play("sounds/themeFirstPart.wav", true);
        }

        public static SocketService Socket
        {
            get
            { 
                if (socket == null)
                {
                    socket = new SocketService(Settings.SocketToken);
                }
                return socket;
            } 
        }

        public static ChatSocketService ChatSocket
        {
            get
            {
                if (chatSocket == null)
                {
                    // Wraps the existing socket field, which the App constructor has already
                    // created through the Socket property.
                    chatSocket = new ChatSocketService(socket);
                }
                return chatSocket;
            }
        }

        void Socket_OnMessageHandler(object sender, string e)
        {
            // Every message is first read as the base Message to get TypeName, then parsed again
            // as the type that name selects.
            var message = JsonSerializer.Deserialize<Message>(e);

            if (message.TypeName == "AuthToken")
            {
                var msg = JsonSerializer.Deserialize<AuthToken>(e);
                // Disconnect, set the token, then connect, so the new connection is opened with
                // the token the server just sent.
                Socket.Disconnect();
                Socket.SetToken(msg.Token);
                Socket.Connect();
            }
            else if (message.TypeName == "ServerConfig")
            {
                var msg = JsonSerializer.Deserialize<ServerConfig>(e);

                //Update app if version is lower
                int minVersion = 0;
                // Only the current platform's minimum is checked; when it is missing or empty,
                // minVersion stays 0 and no update is forced.
                if (Device.RuntimePlatform == "Android" && !String.IsNullOrEmpty(msg.MinAllowedVersionAndroid))
                {
                    // A string that is not a dotted version number makes the Version constructor
                    // throw.
                    minVersion = new Version(Constants.VERSION).CompareTo(new Version(msg.MinAllowedVersionAndroid));
                }

                if (Device.RuntimePlatform == "iOS" && !String.IsNullOrEmpty(msg.MinAllowedVersionIos))
                {
                    minVersion = new Version(Constants.VERSION).CompareTo(new Version(msg.MinAllowedVersionIos));
                }

                // Negative when this version is below the server minimum, compared part by part as
                // numbers, e.g. a minimum of "4.0.10" opens UpdatePage.
                if (minVersion < 0)
                {
                    // The page swap runs on the main thread and replaces the whole navigation
                    // stack, so the user cannot go back past it.
                    Device.BeginInvokeOnMainThread(() =>
                    {
                        MainPage = new UpdatePage();
                    });
                    return;
                }
            }
            else if (message.TypeName == "Info")
            {
                var msg = JsonSerializer.Deserialize<Info>(e);
                var dict = new Dictionary<string, string>();
                // Copies the key/value pairs into a dictionary for the analytics call; a repeated
                // key makes Dictionary.Add throw.
                for (int i = 0; i < msg.Dict.Length; i++)
                {
                    dict.Add(msg.Dict[i].Key, msg.Dict[i].Value);
                }

                DependencyService.Get<IFirebaseAnalyticsService>()?.LogEvent("draratec_screen_info", dict);
            }
        }
    }
}
