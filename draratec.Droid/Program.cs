using System;
using System.Threading;
using draratec.Services;
using Xamarin.Forms;

namespace draratec.Droid
{
    /// <summary>
    /// The head's part, as MainActivity does it on a phone: the platform, the platform's services,
    /// LoadApplication(new App()) and start; then the main loop until Ctrl+C.
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            var quit = new CancellationTokenSource();
            Console.CancelKeyPress += (sender, e) =>
            {
                e.Cancel = true;
                quit.Cancel();
            };
            Forms.Run(() => Start(), quit.Token);
        }

        /// <summary>
        /// Runs on the main loop.
        /// </summary>
        public static App Start()
        {
            Forms.Init();
            DependencyService.Register<IAudio, AudioService>();
            DependencyService.Register<IFirebaseAnalyticsService, FirebaseAnalyticsService>();

            var app = new App();
            Forms.LoadApplication(app);
            app.SendStart();
            return app;
        }
    }
}
