using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using draratec.Droid;
using draratec.Pages;
using draratec.Services;
using Xamarin.Forms;
using Xunit;

namespace draratec.Tests
{
    [CollectionDefinition("app")]
    public class AppCollection : ICollectionFixture<AppFixture>
    {
    }

    /// <summary>
    /// One stand-in server and one app, started by the head's own start on the stand-in platform,
    /// shared by every test: the app's socket and settings are static, as on a phone.
    /// </summary>
    public class AppFixture : IDisposable
    {
        public static readonly string Root = FindRoot();
        public readonly int Port = FreePort();
        public readonly ConcurrentQueue<string> ServerLog = new ConcurrentQueue<string>();
        public App App;
        /// <summary>
        /// The main page right after the start.
        /// </summary>
        public Page StartPage;
        Process server;
        readonly CancellationTokenSource quit = new CancellationTokenSource();

        public AppFixture()
        {
            StartServer(null);
            Environment.SetEnvironmentVariable("BACKEND_URL", "http://127.0.0.1:" + Port);
            new Thread(() => Forms.Run(() => App = Program.Start(), quit.Token)) { IsBackground = true }.Start();
            if (!SpinWait.SpinUntil(() => Volatile.Read(ref App) != null, TimeSpan.FromSeconds(30)))
                throw new Exception("the app did not start");
            Ui.WaitUntil(() => App.Socket.Connected() && ServerLog.Any(l => l.Contains("ServerConfig"))).Wait();
            StartPage = Ui.On(() => App.MainPage).Result;
        }

        public AudioService Audio => (AudioService)DependencyService.Get<IAudio>();

        public FirebaseAnalyticsService Analytics => (FirebaseAnalyticsService)DependencyService.Get<IFirebaseAnalyticsService>();

        public string Url => "http://127.0.0.1:" + Port;

        /// <summary>
        /// The server's lines for messages it took from the app's socket as it is now.
        /// </summary>
        public string[] FromApp => ServerLog.Where(l => l.Contains(" <- " + App.Socket.GetUserId() + " ")).ToArray();

        public Task WaitForApp(string fragment, int seconds = 15, int since = 0) => Ui.WaitUntil(() => FromApp.Skip(since).Any(l => l.Contains(fragment)), seconds);

        /// <summary>
        /// Starts the stand-in server, or restarts it on the same port with a minimum version.
        /// </summary>
        public void StartServer(string minVersionAndroid)
        {
            if (server != null)
            {
                server.Kill();
                server.WaitForExit();
            }
            var info = new ProcessStartInfo("node", Path.Combine(Root, "stubs", "server", "server.js")) { RedirectStandardOutput = true };
            info.Environment["PORT"] = Port.ToString();
            info.Environment["MIN_VERSION_ANDROID"] = minVersionAndroid ?? "";
            var started = new ManualResetEventSlim();
            server = new Process { StartInfo = info };
            server.OutputDataReceived += (s, e) =>
            {
                if (e.Data == null)
                    return;
                ServerLog.Enqueue(e.Data);
                if (e.Data.StartsWith("stand-in server"))
                    started.Set();
            };
            server.Start();
            server.BeginOutputReadLine();
            if (!started.Wait(TimeSpan.FromSeconds(20)))
                throw new Exception("the stand-in server did not start");
        }

        public async Task<string> NewCode()
        {
            using (var http = new System.Net.Http.HttpClient())
                return await http.GetStringAsync(Url + "/code");
        }

        /// <summary>
        /// From home, taps Play, types the code and taps Join.
        /// </summary>
        public async Task<ConnectionPage> EnterCode(string code)
        {
            await Ui.Tap(await Ui.WaitForPage<HomePage>(), "Play");
            var connection = await Ui.WaitForPage<ConnectionPage>();
            await Ui.On(() => Ui.Named<Entry>(connection, "codeEntry").Text = code);
            await Ui.Tap(connection, "Join");
            return connection;
        }

        /// <summary>
        /// A named, aged player joins a new room with its code and lands on PlayersPage.
        /// </summary>
        public async Task<PlayersPage> ToPlayers(bool tutorial)
        {
            await Ui.Home();
            Settings.PlayerName = "Ann";
            Settings.IsOver13 = "yes";
            Settings.HasTutorial = tutorial;
            Settings.InvitedRoomId = string.Empty;
            await EnterCode(await NewCode());
            return await Ui.WaitForPage<PlayersPage>();
        }

        /// <summary>
        /// The app looks for a Multiplayer match first and the other phone second, so the app is the
        /// host of the private match that opens.
        /// </summary>
        public async Task<(GamePage game, Peer other)> HostMatch()
        {
            var players = await ToPlayers(tutorial: false);
            int sent = FromApp.Length;
            await Ui.Tap(players, "Multiplayer");
            await WaitForApp("\"roomId\":null,\"status\":10", since: sent);
            var other = await Peer.Connect();
            await other.Send(new Models.ChatStatus { Status = Models.Status.Look });
            var game = await Ui.WaitForPage<GamePage>();
            await WaitForApp("\"status\":11", 15, sent);
            return (game, other);
        }

        public void Dispose()
        {
            quit.Cancel();
            server?.Kill();
        }

        static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static string FindRoot()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (!File.Exists(Path.Combine(dir.FullName, "stubs", "server", "server.js")))
                dir = dir.Parent;
            return dir.FullName;
        }
    }
}
