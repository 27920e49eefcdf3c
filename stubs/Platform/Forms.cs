// Stand-in for Xamarin.Forms.Platform.Android's Forms and activity (no Android here). Init sets up
// the platform on the main loop; LoadApplication drives the page life cycle a renderer drives
// (IsPlatformEnabled, Appearing, Disappearing) for the main page, a NavigationPage's current page
// and modal pages; alerts and prompts are printed and answered. Nothing is drawn.
using System;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Threading;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static MainLoop Loop { get; } = new MainLoop();

        /// <summary>
        /// Picks the button of an alert: true for accept. By default the cancel button where there
        /// is one, else accept.
        /// </summary>
        public static Func<AlertArguments, bool> AnswerAlert { get; set; } = DefaultAlertAnswer;

        /// <summary>
        /// Picks the text a prompt returns, null for cancel. By default cancel.
        /// </summary>
        public static Func<PromptArguments, string> AnswerPrompt { get; set; } = DefaultPromptAnswer;

        /// <summary>
        /// Titles of the alerts and prompts shown, in order.
        /// </summary>
        public static ConcurrentQueue<string> Shown { get; } = new ConcurrentQueue<string>();

        static bool initialized;
        static readonly object subscriber = new object();

        public static bool DefaultAlertAnswer(AlertArguments alert) => alert.Cancel == null;

        public static string DefaultPromptAnswer(PromptArguments prompt) => null;

        public static void Init()
        {
            if (initialized)
                return;
            initialized = true;
            Device.PlatformServices = new PlatformServices(Loop);
            Device.Info = new StandInDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();

            MessagingCenter.Subscribe<Page, AlertArguments>(subscriber, Page.AlertSignalName, (page, alert) =>
            {
                bool accept = AnswerAlert(alert);
                Print("[alert] " + alert.Title + ": " + alert.Message + " [" + alert.Accept + "|" + alert.Cancel + "] -> " + (accept ? alert.Accept : alert.Cancel), alert.Title);
                Device.BeginInvokeOnMainThread(() => alert.SetResult(accept));
            });
            MessagingCenter.Subscribe<Page, PromptArguments>(subscriber, Page.PromptSignalName, (page, prompt) =>
            {
                string answer = AnswerPrompt(prompt);
                Print("[prompt] " + prompt.Title + " [" + prompt.Accept + "|" + prompt.Cancel + "] -> " + (answer == null ? prompt.Cancel : "\"" + answer + "\""), prompt.Title);
                Device.BeginInvokeOnMainThread(() => prompt.SetResult(answer));
            });
        }

        /// <summary>
        /// Runs the main loop on this thread until cancelled, starting with the given work.
        /// </summary>
        public static void Run(Action start, CancellationToken cancel)
        {
            Loop.Post(_ => start(), null);
            Loop.Run(cancel);
        }

        /// <summary>
        /// What the activity's LoadApplication does for the renderer: shows the app's main page
        /// and follows its changes.
        /// </summary>
        public static void LoadApplication(Application application)
        {
            application.PropertyChanging += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Hide(application.MainPage);
            };
            application.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName == nameof(Application.MainPage))
                    Show(application.MainPage);
            };
            application.ModalPushed += (s, e) =>
            {
                Hide(application.MainPage);
                Show(e.Modal);
            };
            application.ModalPopped += (s, e) =>
            {
                Hide(e.Modal);
                Show(application.NavigationProxy.ModalStack.Count > 0 ? application.NavigationProxy.ModalStack[application.NavigationProxy.ModalStack.Count - 1] : application.MainPage);
            };
            Show(application.MainPage);
        }

        static void Show(Page page)
        {
            if (page == null)
                return;
            page.IsPlatformEnabled = true;
            if (page is NavigationPage navigation)
            {
                navigation.PropertyChanging -= CurrentPageChanging;
                navigation.PropertyChanging += CurrentPageChanging;
                navigation.PropertyChanged -= CurrentPageChanged;
                navigation.PropertyChanged += CurrentPageChanged;
                if (navigation.CurrentPage != null)
                    navigation.CurrentPage.IsPlatformEnabled = true;
            }
            Print("[page] " + ((page as NavigationPage)?.CurrentPage ?? page).GetType().Name, null);
            page.SendAppearing();
        }

        static void Hide(Page page)
        {
            if (page == null)
                return;
            if (page is NavigationPage navigation)
            {
                navigation.PropertyChanging -= CurrentPageChanging;
                navigation.PropertyChanged -= CurrentPageChanged;
            }
            page.SendDisappearing();
        }

        static void CurrentPageChanging(object sender, PropertyChangingEventArgs e)
        {
            if (e.PropertyName == nameof(NavigationPage.CurrentPage))
                ((NavigationPage)sender).CurrentPage?.SendDisappearing();
        }

        static void CurrentPageChanged(object sender, PropertyChangedEventArgs e)
        {
            var page = ((NavigationPage)sender).CurrentPage;
            if (e.PropertyName != nameof(NavigationPage.CurrentPage) || page == null)
                return;
            Show(page);
        }

        static void Print(string line, string title)
        {
            Console.WriteLine(line);
            if (title != null)
                Shown.Enqueue(title);
        }

        class StandInDeviceInfo : DeviceInfo
        {
            public override Size PixelScreenSize => new Size(1080, 1920);

            public override Size ScaledScreenSize => new Size(360, 640);

            public override double ScalingFactor => 3;
        }
    }
}
