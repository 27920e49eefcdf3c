/*
 * Runs one table-tennis match on a phone. Accelerometer swings by the player, and strokes by a
 * timer-driven computer or a remote opponent over App.Socket, become string events that
 * UpdateState sends to one handler per rally step. Each handler checks and updates the shared
 * state string, lane and lock flags, then arms a one-shot System.Timers.Timer in a fixed allTimers
 * slot whose Elapsed adapter feeds the next event back into UpdateState, so a rally runs serve,
 * bounce, hit, bounce until a miss timer awards the point. ScoresCount then announces the score
 * and schedules the next serve, and PlayerIsWinner or CompIsWinner ends the match. Timer callbacks
 * run off the UI thread, so view changes go through Device.BeginInvokeOnMainThread.
 */
using draratec.Models;
using draratec.Pages;
using draratec.Services;
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Threading.Tasks;
using System.Timers;
using Xamarin.Essentials;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace draratec
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class GamePage : ContentPage
    {
        /// <summary>
        /// Swing direction that CalculatePosition combines with the current lane to find the next
        /// lane; within this file only Left, Right and Up are ever assigned.
        /// </summary>
        enum PaddlePosition
        {
            Left,
            Right,
            Up,
            Down,
        }

        /// <summary>
        /// Direction of the last swing; written by the accelerometer handler just before it raises
        /// playerHit, and overwritten by CompHits when the computer picks its own swing.
        /// </summary>
        PaddlePosition paddlePosition;
        /// <summary>
        /// While playerLock is true PlayerHits ignores swings. It opens when the ball reaches the
        /// player (serve start or PlayerTableBounces) and closes after a counted hit or a decided
        /// point, so the many sensor readings of one swing count once. compLock guards CompHits the
        /// same way.
        /// </summary>
        bool playerLock;
        bool compLock;
        /// <summary>
        /// Millisecond delays: timeForHit is the window to return the ball before a miss timer
        /// awards the point, delayForHit replaces it on the computer side in private matches, and
        /// timeForServe (16000) is how long a server may wait before losing the point.
        /// </summary>
        readonly int timeForHit;
        readonly int delayForHit;
        /// <summary>
        /// Name of the last rally step handled, using the UpdateState event names such as
        /// "playerServe" or "compTable"; the hit and bounce handlers branch on it to know which
        /// half the ball is on. It is cleared when leaving the page so late timer events match none
        /// of those branches.
        /// </summary>
        string state;
        readonly int delay;
        readonly int timeForServe;
        int playerScores;
        int compScores;
        bool isDeuce;
        readonly string playerName;
        string compName;
        int gameColors;
        int playerServes;
        int compServes;
        readonly bool vibrate;
        readonly bool isLefthander;
        bool playAllSounds;
        readonly bool isPlayerServes;
        /// <summary>
        /// Thirty slots, each reused for one purpose: for example 25 and 26 are the player's and
        /// computer's serve timeouts, 27 and 28 the computer's and player's miss timeouts, 29 the
        /// repeating swing clock. Arming a slot replaces its reference; empty slots stay null.
        /// </summary>
        readonly Timer[] allTimers;
        /// <summary>
        /// Ball lane: 1 to 4 are on the table, while 0, 5, 6 and -1 are out and end the rally.
        /// hitPosition is the lane used to pick the computer's hit sound, and servePosition is the
        /// lane the current serve starts from.
        /// </summary>
        int position;
        int hitPosition;
        int servePosition;
        readonly string mode;
        /// <summary>
        /// Returns the computer still makes in this point outside private mode; drawn in
        /// ScoresCount from roundConfig.NumOfHits and reduced by every player serve or return. At
        /// zero the computer lets the ball pass and its miss timer gives the player the point.
        /// </summary>
        int compHitsLeft;
        /// <summary>
        /// Delay in milliseconds between rally steps; every flight and bounce timer uses it, so a
        /// smaller value means a faster ball. Player strokes and non-private computer strokes clamp
        /// it to 300 to 500.
        /// </summary>
        int gameSpeed;
        /// <summary>
        /// Milliseconds, in steps of 100, since the ball became hittable, counted by slot 29; a
        /// quick swing leaves it small. Serves turn it into gameSpeed, and rally returns use it to
        /// pick the lane and the attack.
        /// </summary>
        int playerSpeed;
        /// <summary>
        /// Set by a quick player return (under 300 ms) with chance 1 in roundConfig.AttackGrade,
        /// cleared by a slower return and at each ScoresCount; while set, CompHits steers the
        /// computer's swing off the table from a corner lane.
        /// </summary>
        bool attackSucceeds;
        readonly RoundConfig roundConfig;
        readonly bool isTutorial;
        /// <summary>
        /// Tutorial lesson index; it advances only when the player wins a point, so a lost point
        /// repeats the lesson, and reaching 6 ends the tutorial. tutorialHits counts the player's
        /// rally returns in rounds 4 and 5 and is reset by ScoresCount.
        /// </summary>
        int tutorialRound;
        int tutorialHits;
        /// <summary>
        /// Loop flags for the two paddle animations run by StartAnmatedPaddle; clearing a flag ends
        /// its loop after the current movement.
        /// </summary>
        private bool isForhandAnimated = false;
        private bool isBackhandAnimated = false;

        /// <summary>
        /// Sound file paths filled by the constructor: scoresSound holds indexes 0 to 10, the
        /// computer hit, player hit and table arrays are filled at indexes 1 to 4, and crashSound
        /// at 0 to 5.
        /// </summary>
        string[] scoresSound;
        string deuceSound;
        string[] compHitSound;
        string[] playerHitSound;
        string[] tableSound;
        string[] crashSound;
        string youLoseSound;
        string youWonSound;
        string youServeSound;
        string youAreWinnerSound;
        string youAreLoserSound;

        /// <summary>
        /// Settings.Role for private matches. Work that must happen on only one device, such as
        /// miss and serve timeouts and result broadcasts, is guarded by role != "client"; the
        /// client follows the server's packets.
        /// </summary>
        readonly string role;
        readonly object serverClient;
        readonly object[] connectAlerts;

        /// <summary>
        /// Reads settings, builds the sound paths, subscribes to socket events, starts the
        /// accelerometer and InitGame, then logs a start event. Outside private mode roundConfig
        /// supplies the opponent's name and colours and is read again for ball speed, hit counts
        /// and attack chance, so it must not be null there.
        /// </summary>
        public GamePage(RoundConfig roundConfig)
        {
            playerLock = true;
            compLock = true;
            timeForHit = 700;
            delayForHit = 800;
            state = "";
            timeForServe = 16000;
            playerName = Settings.PlayerName;
            compName = "";
            vibrate = Settings.Vibrate;
            isLefthander = Settings.IsLefthander;
            // Sound playback is switched on for every match, both in the field and in the saved
            // setting.
            Settings.PlayAllSounds = playAllSounds = true;
            isPlayerServes = Settings.IsPlayerServes;
            // Slots are filled lazily as timers are armed, which is why Stop calls and
            // CancelAllTimers check for null.
            allTimers = new Timer[30];

            mode = Settings.GameMode;
            isTutorial = Settings.HasTutorial;

            scoresSound = new string[11];
            deuceSound = "sounds/deuce.wav";
            compHitSound = new string[5];
            playerHitSound = new string[5];
            tableSound = new string[5];
            crashSound = new string[6];
            youLoseSound = "sounds/youlose.wav";
            youWonSound = "sounds/youwon.wav";
            youServeSound = "sounds/youserve.wav";
            youAreWinnerSound = "sounds/youarewinner.wav";
            youAreLoserSound = "sounds/youareloser.wav";

            role = Settings.Role;

            InitializeComponent();

            this.roundConfig = roundConfig;
            // Settings.Won stays false unless PlayerIsWinner sets it.
            Settings.Won = false;

            // Private matches learn the opponent's name later, from the GameConfig message.
            if (mode != "private")
            {
                if (isTutorial)
                {
                    compName = "Tutorial";
                    skipButton.IsVisible = true;
                }
                else
                {
                    compName = roundConfig.CompName;
                    gameColors = roundConfig.GameColors;
                }
            }

            // File names follow the index, e.g. scoresSound[7] is "sounds/7.wav", so PlaySound can
            // index directly by score or lane.
            for (int x = 0; x <= 10; x++)
            {
                scoresSound[x] = "sounds/" + x + ".wav";
            }

            for (int x = 1; x <= 4; x++)
            {
                compHitSound[x] = "sounds/comp" + x + ".wav";
            }

            for (int x = 1; x <= 4; x++)
            {
                playerHitSound[x] = "sounds/player" + x + ".wav";
            }

            for (int x = 1; x <= 4; x++)
            {
                tableSound[x] = "sounds/table" + x + ".wav";
            }

            for (int x = 0; x <= 5; x++)
            {
                crashSound[x] = "sounds/crash" + x + ".wav";
            }

            // Only private matches listen for opponent messages; other modes still emit through
            // the same socket.
            if (Settings.GameMode == "private")
            {
                App.Socket.OnMessageHandler += Socket_OnMessageHandler;
            }

            // Join is sent now and again after every reconnect through Socket_OnConnected, which
            // GoHome and Next detach.
            Join();

            // startAccelerometer attaches the swing handler that raises playerHit; InitGame resets
            // score and serve counts and, outside private mode, arms the first ScoresCount.
            startAccelerometer();
            InitGame();
            App.Socket.socket.OnConnected += Socket_OnConnected;

            // Each start property is sent as a string ("left"/"right", "true"/"false"); the
            // null-conditional calls skip logging when no analytics service is registered.
            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            var properties = new Dictionary<string, string>();

            if (isLefthander)
                properties.Add("hand", "left");
            else properties.Add("hand", "right");

            if (vibrate)
                properties.Add("vibration", "true");
            else properties.Add("vibration", "false");

            if (App.Socket.Connected())
                properties.Add("connected", "true");
            else properties.Add("connected", "false");

            if (!String.IsNullOrEmpty(Settings.RoomId))
                properties.Add("joined", "true");
            else properties.Add("joined", "false");

            if (isTutorial)
            {
                analytics?.LogEvent("draratec_start_tutorial", properties);
            }
            else
            {
                analytics?.LogEvent("draratec_start_match", properties);
            }
        }

        /// <summary>
        /// Handles private-match messages: each is read once as Message for TypeName, then again as
        /// the concrete type. GameConfig exchanges names, ChatStatus Leave ends the match, Score
        /// lets the client copy the server's totals, and Packet drives the rally. Lanes are
        /// mirrored as 5 - Position since each device sees the table from its own end, e.g. lane 1
        /// becomes 4 and out-lane 6 becomes -1.
        /// </summary>
        private void Socket_OnMessageHandler(object sender, string e)
        {
            var msg = JsonSerializer.Deserialize<Message>(e);
            string type = msg.TypeName;

            if (type == "GameConfig")
            {
                GameConfig gameConfig = JsonSerializer.Deserialize<GameConfig>(e);

                // The client echoes a GameConfig with the two names swapped and starts its own
                // schedule here; the server starts its schedule in InitGame's delayed step.
                if (role == "client")
                {
                    compName = gameConfig.PlayerName;
                    App.Socket.EmitMessage(new GameConfig
                    {
                        RoomId = Settings.RoomId,
                        UserId = App.Socket.GetUserId(),
                        PlayerName = compName,
                        CompName = playerName,
                        Mode = mode,
                        Role = role,
                    });
                    StartGame();
                }
                else if (role == "server")
                {
                    // The client's echo carries the client's own name in CompName.
                    compName = gameConfig.CompName;
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    playerNameText.Text = playerName;
                    compNameText.Text = compName;
                });
            }

            if (type == "ChatStatus")
            {
                ChatStatus chatStatus = JsonSerializer.Deserialize<ChatStatus>(e);

                // Opponent left: after the alert this device performs the same teardown as a
                // voluntary exit.
                if (chatStatus.Status == Status.Leave)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await DisplayAlert("Exit", compName + " left the match", "OK");
                        GoHome();
                    });
                }
            }
            else if (type == "Score")
            {
                // Only the client copies Score, swapping sides because the server's player is this
                // device's computer.
                if (role == "client")
                {
                    Score score = JsonSerializer.Deserialize<Score>(e);
                    playerScores = score.CompScores;
                    compScores = score.PlayerScores;
                    playerServes = score.CompServes;
                    compServes = score.PlayerServes;
                }
            }
            else if (type == "Packet")
            {
                Packet packet = JsonSerializer.Deserialize<Packet>(e);

                // Lanes outside -1..6 are dropped; any lane in that range stays in range after 5 -
                // x.
                if (packet.Position < -1 || packet.Position > 6)
                {
                    return;
                }

                // A server stroke is the client's incoming ball, so its "playerHit" becomes the
                // client's compHit, and its playerWon and compWon swap sides. The server's serve
                // only passes the lane for the computer hit sound.
                if (role == "client")
                {
                    if (packet.State == "playerHit")
                    {
                        gameSpeed = packet.Time;
                        position = 5 - packet.Position;
                        UpdateState("compHit");
                    }
                    else if (packet.State == "playerWon")
                    {
                        gameSpeed = packet.Time;
                        position = 5 - packet.Position;
                        UpdateState("compWon");
                    }
                    else if (packet.State == "compWon")
                    {
                        gameSpeed = packet.Time;
                        position = 5 - packet.Position;
                        UpdateState("playerWon");
                    }
                    else if (packet.State == "playerServe")
                    {
                        hitPosition = 5 - packet.Position;
                    }
                }
                else if (role == "server" && packet.State == "compHit")
                {
                    // The client mirrors its lane and names the state compHit before sending, so
                    // the server uses Position as it stands.
                    gameSpeed = packet.Time;
                    position = packet.Position;
                    UpdateState("compHit");
                }
            }
        }

        /// <summary>
        /// Stops the menu music and restarts the accelerometer when the page shows; a device
        /// without one gets an alert and goes back to the root page. Banners appear per platform
        /// after one second (the Android bottom banner only when Settings.IsOver13 is "yes"), and a
        /// second later take the measured size of the topBanner and bottomBanner views.
        /// </summary>
        protected override void OnAppearing()
        {
            base.OnAppearing();
            DependencyService.Get<IAudio>().Stop();

            try
            {
                if (!Accelerometer.IsMonitoring)
                {
                    Accelerometer.Start(SensorSpeed.Game);
                }
            }
            catch (FeatureNotSupportedException)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert("Not support", "Accelerometer is not supported on your device", "OK");
                    await Navigation.PopToRootAsync(false);
                });
            }

            Device.BeginInvokeOnMainThread(async () =>
            {
                await System.Threading.Tasks.Task.Delay(1000);

                topIOSBanner.IsVisible = Device.RuntimePlatform == "iOS";
                bottomIOSBanner.IsVisible = Device.RuntimePlatform == "iOS";
                topAndroidBanner.IsVisible = Device.RuntimePlatform == "Android";
                bottomAndroidBanner.IsVisible = Settings.IsOver13 == "yes" && Device.RuntimePlatform == "Android";

                await System.Threading.Tasks.Task.Delay(1000);

                topIOSBanner.HeightRequest = topBanner.Height;
                topIOSBanner.WidthRequest = topBanner.Width;
                topAndroidBanner.HeightRequest = topBanner.Height;
                topAndroidBanner.WidthRequest = topBanner.Width;
                bottomIOSBanner.HeightRequest = bottomBanner.Height;
                bottomIOSBanner.WidthRequest = bottomBanner.Width;
                bottomAndroidBanner.HeightRequest = bottomBanner.Height;
                bottomAndroidBanner.WidthRequest = bottomBanner.Width;
            });
        }

        /// <summary>
        /// Stops the sensor and detaches the message handler, so a hidden page no longer reacts to
        /// opponent packets; armed timers keep running.
        /// </summary>
        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            try
            {
                if (Accelerometer.IsMonitoring)
                {
                    Accelerometer.Stop();
                }
            }
            catch (FeatureNotSupportedException)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert("Not support", "Accelerometer is not supported on your device", "OK");
                    await Navigation.PopToRootAsync(false);
                });
            }

            App.Socket.OnMessageHandler -= Socket_OnMessageHandler;
        }

        /// <summary>
        /// Starts two loops on the main thread, one per flag; a loop whose flag is clear exits at
        /// once. The forehand loop slides the paddle to 20 over 300 ms then jumps to -20, the
        /// backhand loop the reverse, repeating until HideAnimatedPaddle clears the flag.
        /// </summary>
        private void StartAnmatedPaddle()
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                while (isForhandAnimated)
                {
                    await paddle.TranslateTo(0, 20, 300, null);
                    await paddle.TranslateTo(0, -20, 0, null);
                }
            });

            Device.BeginInvokeOnMainThread(async () =>
            {
                while (isBackhandAnimated)
                {
                    await paddle.TranslateTo(0, -20, 300, null);
                    await paddle.TranslateTo(0, 20, 0, null);
                }
            });
        }

        /// <summary>
        /// Returning true keeps the platform from popping the page; the confirmation dialog decides
        /// instead.
        /// </summary>
        protected override bool OnBackButtonPressed()
        {
            BackButton_ClickedAsync(this, null);
            return true;
        }

        /// <summary>
        /// Rejoins the room after the socket reconnects.
        /// </summary>
        void Socket_OnConnected(object sender, EventArgs e)
        {
            Join();
        }

        /// <summary>
        /// Announces this device in Settings.RoomId; the opponent's handler here reacts only to
        /// Leave.
        /// </summary>
        private void Join()
        {
            App.Socket.EmitMessage(new ChatStatus
            {
                RoomId = Settings.RoomId,
                Status = Status.Join
            });
        }

        /// <summary>
        /// Gives a short click through HapticFeedback when enabled, falling back to a default
        /// vibration and then a 10 ms one where haptics are unsupported. Every exception is caught,
        /// so the stroke that calls it carries on.
        /// </summary>
        private void Vibrate()
        {
            if (vibrate)
            {
                try
                {
                    HapticFeedback.Perform(HapticFeedbackType.Click);
                }
                catch (FeatureNotSupportedException) // Feature not supported on device
                {
                    try
                    {
                        Vibration.Vibrate();
                        var duration = TimeSpan.FromMilliseconds(10);
                        Vibration.Vibrate(duration);
                    }
                    catch (FeatureNotSupportedException) // Feature not supported on device
                    {
                    }
                    catch (Exception)
                    {
                    }
                }
                catch (Exception)
                {
                    // Other error has occurred.
                }
            }
        }

        // State Machine
        private void UpdateState(string param)
        {
            // Single entry point for rally events, whether raised by timers, the accelerometer or
            // socket packets; handlers run on the thread that raised the event, and unknown names
            // do nothing. Handlers write the event name into state once they act, which the next
            // handler checks.
            switch (param)
            {
                case "playerHit": // Player stroke
                    PlayerHits(param);
                    break;

                case "compTable": // Comp touched table
                    CompTableBounces(param);
                    break;

                case "compHit": // Comp stroke
                    CompHits(param);
                    break;

                case "playerTable": // Player touched table
                    PlayerTableBounces(param);
                    break;

                case "playerWon": // Player won
                    PlayerWon(param);
                    break;

                case "compWon": // Comp won
                    CompWon(param);
                    break;

                case "scoresCount":
                    ScoresCount(param);
                    break;

                case "playerServe":
                    PlayerServe(param);
                    break;

                case "compServe":
                    CompServe(param);
                    break;

                case "playerWinner":
                    PlayerIsWinner(param);
                    break;

                case "compWinner":
                    CompIsWinner(param);
                    break;
            }
        }

        /// <summary>
        /// Ends a match the computer won with at least 11 points and a two-point lead, as tested in
        /// CompWon. In championship mode the loss is counted and, while Settings.NumOfGames still
        /// exceeds CompPoints, the page is replaced: e.g. NumOfGames 3 with CompPoints now 2 moves
        /// to ChampionshipPage, while 3 only shows Next. The non-client side sends the final Score
        /// and a compWinner Packet.
        /// </summary>
        private void CompIsWinner(string actualParam)
        {
            Settings.Won = false;
            Device.BeginInvokeOnMainThread(() =>
            {
                title.Text = "You are a loser!";
                compScoresText.Text = compScores.ToString();
                playerScoresText.Text = playerScores.ToString();
            });

            playYouAreLoser();

            if (mode != "private")
            {
                if (mode == "champ")
                {
                    Settings.CompPoints++;
                    if (Settings.NumOfGames > Settings.CompPoints)
                    {
                        // Move to next Game. This runs on a timer thread, so the old page's timers
                        // are stopped here and the main page is replaced on the main thread.
                        CancelAllTimers();
                        Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = new ChampionshipPage());
                    }
                }
            }

            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            analytics?.LogEvent("draratec_player_loser", playerScores.ToString(), compScores.ToString());

            state = actualParam;

            if (role != "client")
            {
                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes,
                });

                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Title = compName + " is a winner!"
                });
            }

            if (mode == "private")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(4000);
                    // InitGame resets scores and serves on this same page; declining leaves
                    // through GoHome.
                    if (await DisplayAlert("Rematch", "Do you want to play with " + compName + " again?", "Yes", "No"))
                    {
                        InitGame();
                    }
                    else
                    {
                        GoHome();
                    }
                });
            }
            else
            {
                // Go to next Game
                Device.BeginInvokeOnMainThread(async () =>
                {
                    nextButton.IsVisible = true;
                });
            }
        }

        /// <summary>
        /// Player's counterpart of CompIsWinner; sets Settings.Won. In championship mode every win
        /// counts a point and moves to ChampionshipPage. In non-private modes Settings.Round is
        /// advanced when Next appears, so NextButton_Clicked opens the next Constants.ROUND_CONFIGS
        /// entry, while after a loss the same round is replayed.
        /// </summary>
        private void PlayerIsWinner(string actualState)
        {
            Settings.Won = true;
            Device.BeginInvokeOnMainThread(() =>
            {
                title.Text = "You are a winner!";
                compScoresText.Text = compScores.ToString();
                playerScoresText.Text = playerScores.ToString();
            });
            playYouAreWinner();

            if (mode != "private")
            {
                if (mode == "champ")
                {
                    // A championship win is recorded and the bracket page replaces this one on the
                    // main thread, as this runs on a timer thread; the old page's timers stop.
                    Settings.PlayerPoints++;
                    CancelAllTimers();
                    Device.BeginInvokeOnMainThread(() => Application.Current.MainPage = new ChampionshipPage());
                }
            }

            state = actualState;

            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            analytics?.LogEvent("draratec_player_winner", playerScores.ToString(), compScores.ToString());

            if (role != "client")
            {
                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes,
                });

                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Title = playerName + " is a winner!"
                });
            }

            if (mode == "private")
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await Task.Delay(4000);
                    if (await DisplayAlert("Rematch", "Do you want to play with " + compName + " again?", "Yes", "No"))
                    {
                        InitGame();
                    }
                    else
                    {
                        GoHome();
                    }
                });
            }
            else
            {
                // Go to next Game
                Device.BeginInvokeOnMainThread(async () =>
                {
                    nextButton.IsVisible = true;

                    Settings.Round++;
                });
            }
        }

        /// <summary>
        /// Starts the computer's serve: opens compLock, picks servePosition and, outside private
        /// mode, draws gameSpeed from roundConfig.BallSpeed and arms slot 20 so the computer
        /// strikes after that delay. The non-client side also arms slot 26, giving the point to the
        /// player if no serve stroke happens within timeForServe, and sends the serve lane and the
        /// current Score.
        /// </summary>
        private void CompServe(string actualState)
        {
            compLock = false;

            if (isTutorial)
            {
                // Tutorial rounds 2 and 3 serve from the corner lanes 1 and 4; round 4 uses a
                // random middle lane.
                if (tutorialRound == 2)
                {
                    servePosition = 1;
                }
                else if (tutorialRound == 3)
                {
                    servePosition = 4;
                }
                else if (tutorialRound == 4)
                {
                    servePosition = new Random().Next(2, 4);
                }

            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    title.Text = "";
                });
                // Random.Next(2, 4) excludes its upper bound, so this yields 2 or 3, the two
                // middle lanes.
                servePosition = new Random().Next(2, 4);
            }

            if (role != "client")
            {
                allTimers[26] = new Timer(timeForServe);
                allTimers[26].Elapsed += new ElapsedEventHandler(playerWon);
                allTimers[26].AutoReset = false;
                allTimers[26].Start();
            }

            if (mode != "private")
            {
                // Random.Next(n) is below n, so the delay lies in [BallSpeed[0], BallSpeed[1]);
                // e.g. 300 and 500 give 300 to 499. BallSpeed[1] must not be below BallSpeed[0],
                // since Next throws on a negative bound.
                gameSpeed = roundConfig.BallSpeed[0] + new Random().Next(roundConfig.BallSpeed[1] - roundConfig.BallSpeed[0]);
                // System.Timers.Timer requires a positive interval, hence the 1 ms floor used
                // wherever gameSpeed sets a timer.
                allTimers[20] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                allTimers[20].Elapsed += new ElapsedEventHandler(compHit);
                allTimers[20].AutoReset = false;
                allTimers[20].Start();
            }

            state = actualState;

            if (role != "client")
            {
                // hitPosition starts at the serve lane so the computer's serve plays the matching
                // hit sound.
                hitPosition = servePosition;
                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Time = timeForServe,
                    Position = servePosition,
                    Title = compName + " serves!"
                });

                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes
                });
            }
        }

        /// <summary>
        /// Opens the player's serve: unlocks swings, shows the paddle and starts slot 29, which
        /// adds 100 to playerSpeed every 100 ms until the serve stroke or the end of the point.
        /// Outside the tutorial the non-client side arms slot 25, so an unserved ball gives the
        /// computer the point after timeForServe.
        /// </summary>
        private void PlayerServe(string actualState)
        {
            playerLock = false;

            Device.BeginInvokeOnMainThread(() =>
            {
                title.Text = "You serve!";
            });
            ShowAnimatedPaddle(true);
            playerSpeed = 0;

            allTimers[29] = new Timer(100);
            allTimers[29].AutoReset = true;
            allTimers[29].Elapsed += new ElapsedEventHandler(countPlayerSpeed);
            allTimers[29].Start();

            if (isTutorial)
            {
                // In the tutorial ScoresCount schedules player serves only for rounds 0, 1 and 5;
                // the first two use fixed middle lanes.
                if (tutorialRound == 0)
                {
                    servePosition = 3;
                }
                else if (tutorialRound == 1)
                {
                    servePosition = 2;
                }
                else if (tutorialRound == 5)
                {
                    servePosition = new Random().Next(2, 4);
                }
            }
            else
            {
                servePosition = new Random().Next(2, 4);

                if (role != "client")
                {
                    allTimers[25] = new Timer(timeForServe);
                    allTimers[25].Elapsed += new ElapsedEventHandler(compWon);
                    allTimers[25].AutoReset = false;
                    allTimers[25].Start();
                }
            }
            state = actualState;

            if (role != "client")
            {
                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Time = timeForServe,
                    Position = servePosition,
                    Title = playerName + " serves!"
                });

                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes
                });
            }
        }

        /// <summary>
        /// Runs between points. In the tutorial it sets up the serve and ball markers for the
        /// current lesson; otherwise it draws the computer's return budget, rotates the serve,
        /// announces the score and arms the next serve. The first call, from StartGame, comes
        /// before any point, which is why InitGame hands out three serves: this call uses one up,
        /// leaving the usual two.
        /// </summary>
        private void ScoresCount(string actualState)
        {
            Device.BeginInvokeOnMainThread(() =>
            {
                title.Text = "";
            });

            if (isTutorial)
            {
                tutorialHits = 0;

                var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
                analytics?.LogEvent("draratec_tutorial_round_started", "round", tutorialRound.ToString());

                // Each lesson fixes who serves: rounds 0, 1 and 5 are player serves, rounds 2, 3
                // and 4 computer serves, with the serve counters and ball markers set to match;
                // round 6 leaves for PlayersPage.
                if (tutorialRound == 2)
                {
                    allTimers[18] = new Timer(3000);
                    allTimers[18].Elapsed += new ElapsedEventHandler(compServe);
                    allTimers[18].AutoReset = false;
                    allTimers[18].Start();

                    playerServes = 0;
                    compServes = 2;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = false;
                        playerBall2.IsVisible = false;
                        compBall1.IsVisible = true;
                        compBall2.IsVisible = true;
                    });
                }
                else if (tutorialRound == 3)
                {
                    allTimers[18] = new Timer(3000);
                    allTimers[18].Elapsed += new ElapsedEventHandler(compServe);
                    allTimers[18].AutoReset = false;
                    allTimers[18].Start();

                    playerServes = 0;
                    compServes = 1;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = false;
                        playerBall2.IsVisible = false;
                        compBall1.IsVisible = true;
                        compBall2.IsVisible = false;
                    });
                }
                else if (tutorialRound == 0)
                {
                    allTimers[16] = new Timer(2300);
                    allTimers[16].Elapsed += new ElapsedEventHandler(playYouServe);
                    allTimers[16].AutoReset = false;
                    allTimers[16].Start();
                    allTimers[17] = new Timer(3000);
                    allTimers[17].Elapsed += new ElapsedEventHandler(playerServe);
                    allTimers[17].AutoReset = false;
                    allTimers[17].Start();

                    playerServes = 2;
                    compServes = 0;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = true;
                        playerBall2.IsVisible = true;
                        compBall1.IsVisible = false;
                        compBall2.IsVisible = false;
                    });
                }
                else if (tutorialRound == 1)
                {
                    allTimers[16] = new Timer(2300);
                    allTimers[16].Elapsed += new ElapsedEventHandler(playYouServe);
                    allTimers[16].AutoReset = false;
                    allTimers[16].Start();
                    allTimers[17] = new Timer(3000);
                    allTimers[17].Elapsed += new ElapsedEventHandler(playerServe);
                    allTimers[17].AutoReset = false;
                    allTimers[17].Start();

                    playerServes = 1;
                    compServes = 0;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = true;
                        playerBall2.IsVisible = false;
                        compBall1.IsVisible = false;
                        compBall2.IsVisible = false;
                    });
                }
                else if (tutorialRound == 4)
                {
                    allTimers[18] = new Timer(3000);
                    allTimers[18].Elapsed += new ElapsedEventHandler(compServe);
                    allTimers[18].AutoReset = false;
                    allTimers[18].Start();

                    playerServes = 0;
                    compServes = 1;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = false;
                        playerBall2.IsVisible = false;
                        compBall1.IsVisible = true;
                        compBall2.IsVisible = false;
                    });
                }
                else if (tutorialRound == 5)
                {
                    allTimers[16] = new Timer(2300);
                    allTimers[16].Elapsed += new ElapsedEventHandler(playYouServe);
                    allTimers[16].AutoReset = false;
                    allTimers[16].Start();
                    allTimers[17] = new Timer(3000);
                    allTimers[17].Elapsed += new ElapsedEventHandler(playerServe);
                    allTimers[17].AutoReset = false;
                    allTimers[17].Start();

                    playerServes = 1;
                    compServes = 0;

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        playerBall1.IsVisible = true;
                        playerBall2.IsVisible = false;
                        compBall1.IsVisible = false;
                        compBall2.IsVisible = false;
                    });
                }
                else if (tutorialRound == 6)
                {
                    SkipTutorial();

                    analytics?.LogEvent("draratec_tutorial_completed");
                }
            }
            else
            {
                if (mode != "private")
                {
                    attackSucceeds = false;
                    // Same half-open draw as the ball speed, e.g. NumOfHits 3 and 6 give 3, 4 or 5
                    // returns.
                    compHitsLeft = roundConfig.NumOfHits[0] + new Random().Next(roundConfig.NumOfHits[1] - roundConfig.NumOfHits[0]);
                }

                // Once both sides reach 10 the match stays in deuce until InitGame resets it.
                if (playerScores >= 10 && compScores >= 10)
                {
                    isDeuce = true;
                }

                // Serves come in pairs: when a side's counter drops to 0 the other side gets two
                // serves, or one in deuce so the serve swaps every point. From InitGame's 3, the
                // steps 3→2 and 2→1 are the player's two serves (2→1 hides playerBall2), and 1→0
                // hands the computer 2.
                if (playerServes > 0)
                {
                    playerServes--;

                    if (playerServes == 0)
                    {
                        if (isDeuce)
                        {
                            compServes = 1;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                playerBall1.IsVisible = false;
                                compBall1.IsVisible = true;
                            });
                        }
                        else
                        {
                            compServes = 2;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                playerBall1.IsVisible = false;
                                playerBall2.IsVisible = false;
                                compBall1.IsVisible = true;
                                compBall2.IsVisible = true;
                            });
                        }
                    }
                    else if (playerServes == 1)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            playerBall2.IsVisible = false;
                        });
                    }
                }
                else if (compServes > 0)
                {
                    compServes--;

                    if (compServes == 0)
                    {
                        if (isDeuce)
                        {
                            playerServes = 1;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                compBall1.IsVisible = false;
                                playerBall1.IsVisible = true;
                            });
                        }
                        else
                        {
                            playerServes = 2;
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                compBall1.IsVisible = false;
                                compBall2.IsVisible = false;
                                playerBall1.IsVisible = true;
                                playerBall2.IsVisible = true;
                            });
                        }
                    }
                    else if (compServes == 1)
                    {
                        Device.BeginInvokeOnMainThread(() =>
                        {
                            compBall2.IsVisible = false;
                        });
                    }
                }

                // Outside deuce the player's score is spoken now and the computer's one second
                // later; in deuce only a level score is announced, as "Deuce".
                if (!isDeuce)
                {
                    playPlayerScores(null, null);

                    allTimers[14] = new Timer(1000);
                    allTimers[14].Elapsed += new ElapsedEventHandler(playCompScores);
                    allTimers[14].AutoReset = false;
                    allTimers[14].Start();
                }
                else if (playerScores == compScores)
                {
                    allTimers[15] = new Timer(1000);
                    allTimers[15].Elapsed += new ElapsedEventHandler(playDeuce);
                    allTimers[15].AutoReset = false;
                    allTimers[15].Start();

                    Device.BeginInvokeOnMainThread(() =>
                    {
                        title.Text = "Deuce";
                    });
                }

                // The serve sound plays at 2.3 s and the serve itself starts at 3 s; a computer
                // serve gets no sound.
                if (playerServes > 0)
                {
                    allTimers[16] = new Timer(2300);
                    allTimers[16].Elapsed += new ElapsedEventHandler(playYouServe);
                    allTimers[16].AutoReset = false;
                    allTimers[16].Start();
                    allTimers[17] = new Timer(3000);
                    allTimers[17].Elapsed += new ElapsedEventHandler(playerServe);
                    allTimers[17].AutoReset = false;
                    allTimers[17].Start();
                }
                else
                {
                    allTimers[18] = new Timer(3000);
                    allTimers[18].Elapsed += new ElapsedEventHandler(compServe);
                    allTimers[18].AutoReset = false;
                    allTimers[18].Start();
                }

                Device.BeginInvokeOnMainThread(() =>
                {
                    compScoresText.Text = compScores.ToString();
                    playerScoresText.Text = playerScores.ToString();
                });
            }

            state = actualState;

            // Score is sent by every device except the private-match server.
            if (role != "server")
            {
                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    Title = "",
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes,
                });
            }
        }

        /// <summary>
        /// Clears Settings.HasTutorial, which the constructor reads as isTutorial, so the next
        /// GamePage plays a normal match, and pushes PlayersPage.
        /// </summary>
        private void SkipTutorial()
        {
            Settings.HasTutorial = false;

            Device.BeginInvokeOnMainThread(async () =>
            {
                await Navigation.PushAsync(new PlayersPage(), false);
            });
        }

        /// <summary>
        /// Scores a point for the computer: locks both sides, hides the paddle, plays a crash sound
        /// for the lane after 300 ms, and stops the swing clock and the player's serve timeout.
        /// With 11 points against under 10, or from 10-10 on with a two-point lead, slot 11
        /// declares the computer winner after 6 s; otherwise slot 12 runs ScoresCount then. The
        /// "you lose" voice plays at 4 s.
        /// </summary>
        private async void CompWon(string actualState)
        {
            HideAnimatedPaddle(true);

            playerLock = true;
            compLock = true;

            Device.InvokeOnMainThreadAsync(async () =>
            {
                await Task.Delay(300);
                title.Text = "You lose!";

                // Out-lanes 6 and -1 lie outside crashSound's indexes 0 to 5, so they use crash
                // sound 3.
                PlaySound(crashSound, position == 6 || position == -1 ? 3 : position);
            });
            compScores++;

            // E.g. 11-9 ends the match, 11-10 does not, 12-10 does.
            if ((compScores >= 11 && playerScores < 10) || (compScores >= 10 && playerScores >= 10 && (compScores - playerScores) >= 2))
            {
                allTimers[11] = new Timer(6000);
                allTimers[11].Elapsed += new ElapsedEventHandler(compWinner);
                allTimers[11].AutoReset = false;
                allTimers[11].Start();
            }
            else
            {
                allTimers[12] = new Timer(6000);
                allTimers[12].Elapsed += new ElapsedEventHandler(scoresCount);
                allTimers[12].AutoReset = false;
                allTimers[12].Start();
            }
            allTimers[13] = new Timer(4000);
            allTimers[13].Elapsed += new ElapsedEventHandler(playYouLose);
            allTimers[13].AutoReset = false;
            allTimers[13].Start();

            if (allTimers[29] != null)
            {
                allTimers[29].Stop();
            }

            if (allTimers[25] != null)
            {
                allTimers[25].Stop();
            }

            state = actualState;

            if (role != "client")
            {
                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Title = compName + " won!"
                });
            }
        }

        /// <summary>
        /// Player's counterpart of CompWon; in the tutorial every won point advances tutorialRound
        /// before ScoresCount sets up the next lesson. It stops slot 26, the computer's serve
        /// timeout.
        /// </summary>
        private async void PlayerWon(string actualState)
        {
            playerLock = true;
            compLock = true;

            if (isTutorial)
            {
                tutorialRound++;
            }

            Device.InvokeOnMainThreadAsync(async () =>
            {
                await Task.Delay(300);
                title.Text = "You won!";

                if (mode != "private" || playAllSounds)
                {
                    // Out-lanes use crash sound 2 here, where CompWon uses 3.
                    PlaySound(crashSound, position == 6 || position == -1 ? 2 : position);
                }
            });
            playerScores++;
            if ((playerScores >= 11 && compScores < 10) || (compScores >= 10 && playerScores >= 10 && (playerScores - compScores) >= 2))
            {
                allTimers[8] = new Timer(6000);
                allTimers[8].Elapsed += new ElapsedEventHandler(playerWinner);
                allTimers[8].AutoReset = false;
                allTimers[8].Start();
            }
            else
            {
                allTimers[9] = new Timer(6000);
                allTimers[9].Elapsed += new ElapsedEventHandler(scoresCount);
                allTimers[9].AutoReset = false;
                allTimers[9].Start();
            }
            allTimers[10] = new Timer(4000);
            allTimers[10].Elapsed += new ElapsedEventHandler(playYouWon);
            allTimers[10].AutoReset = false;
            allTimers[10].Start();

            if (allTimers[29] != null)
            {
                allTimers[29].Stop();
            }

            if (allTimers[26] != null)
            {
                allTimers[26].Stop();
            }

            state = actualState;

            if (role != "client")
            {
                App.Socket.EmitMessage(new Packet
                {
                    RoomId = Settings.RoomId,
                    State = state,
                    Title = playerName + " won!"
                });
            }
        }

        /// <summary>
        /// Ball touching the player's half. After the player's own serve (state "playerHit") it is
        /// the serve's first bounce, and slot 6 carries the ball to the computer's half. After a
        /// computer stroke or bounce the ball is the player's to return: swings unlock, the swing
        /// clock restarts, and slot 28 gives the computer the point if no return comes within
        /// timeForHit.
        /// </summary>
        private void PlayerTableBounces(string actualState)
        {
            if (state == "playerHit")
            {
                int playAfterBounceSoundIndex;

                // The bounce sound shifts one lane toward servePosition, e.g. a serve from lane 2
                // landing on lane 4 plays table sound 3, while one along lane 2 keeps 2.
                if (position > servePosition)
                {
                    playAfterBounceSoundIndex = position - 1;
                }
                else if (position < servePosition)
                {
                    playAfterBounceSoundIndex = position + 1;
                }
                else
                {
                    playAfterBounceSoundIndex = position;
                }
                PlaySound(tableSound, playAfterBounceSoundIndex);

                allTimers[6] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                allTimers[6].Elapsed += new ElapsedEventHandler(compTable);
                allTimers[6].AutoReset = false;
                allTimers[6].Start();

                state = actualState;
            }
            else if (state == "compHit" || state == "compTable")
            {
                playerLock = false;

                ShowAnimatedPaddle(true);
                playerSpeed = 0;

                allTimers[29] = new Timer(100);
                allTimers[29].AutoReset = true;
                allTimers[29].Elapsed += new ElapsedEventHandler(countPlayerSpeed);
                allTimers[29].Start();

                PlaySound(tableSound, position);

                // Tutorial lessons before round 4 arm no miss timer, so the point waits for the
                // requested swing.
                if (isTutorial)
                {
                    if (tutorialRound == 4 || tutorialRound == 5)
                    {
                        allTimers[28] = new Timer(timeForHit);
                        allTimers[28].Elapsed += new ElapsedEventHandler(compWon);
                        allTimers[28].AutoReset = false;
                        allTimers[28].Start();
                    }
                }
                else if (role != "client")
                {
                    allTimers[28] = new Timer(timeForHit);
                    allTimers[28].Elapsed += new ElapsedEventHandler(compWon);
                    allTimers[28].AutoReset = false;
                    allTimers[28].Start();
                }

                state = actualState;
            }
        }

        /// <summary>
        /// isRight true selects the forehand loop and false the backhand; every call in this file
        /// passes true.
        /// </summary>
        private void ShowAnimatedPaddle(bool isRight)
        {
            if (isRight)
            {
                isForhandAnimated = true;
            }
            else
            {
                isBackhandAnimated = true;
            }

            StartAnmatedPaddle();

            Device.BeginInvokeOnMainThread(() =>
            {
                paddle.IsVisible = true;
            });
        }

        private void HideAnimatedPaddle(bool isRight)
        {
            if (isRight)
            {
                isForhandAnimated = false;
            }
            else
            {
                isBackhandAnimated = false;
            }

            Device.BeginInvokeOnMainThread(() =>
            {
                paddle.IsVisible = false;
            });
        }

        /// <summary>
        /// Computer stroke, taken only while compLock is open. Outside private mode gameSpeed is
        /// clamped to 300..500 and the lane is chosen here; in private mode lane and speed come
        /// from the opponent's packet. After a bounce on its half it cancels its own miss timer and
        /// plays the ball back; after its serve it stops the serve timeout and plays the serve.
        /// </summary>
        private void CompHits(string actualState)
        {
            if (mode != "private")
            {
                if (gameSpeed < 300)
                {
                    gameSpeed = 300;
                }
                else if (gameSpeed > 500)
                {
                    gameSpeed = 500;
                }
            }

            if (state == "compTable" && !compLock) // Hit after comp touched table
            {
                if (allTimers[27] != null)
                {
                    allTimers[27].Stop();
                }

                if (mode != "private" || playAllSounds)
                {
                    PlaySound(compHitSound, hitPosition);
                }

                if (mode != "private")
                {
                    // With a successful attack the computer swings outward from a corner: lane 4
                    // with Left and lane 1 with Right both land out (5 and 0) in
                    // CalculatePosition.
                    if (attackSucceeds)
                    {
                        if (position == 4)
                        {
                            paddlePosition = PaddlePosition.Left;
                        }
                        else if (position == 1)
                        {
                            paddlePosition = PaddlePosition.Right;
                        }
                    }
                    else
                    {
                        paddlePosition = new Random().Next(2) != 0 ? PaddlePosition.Left : PaddlePosition.Right;
                    }

                    position = CalculatePosition(position, gameSpeed, paddlePosition);
                    hitPosition = position;
                }

                // Lanes 1 to 4 reach the player's half; 0, 5, 6 and -1 are out, and the non-client
                // side gives the player the point after the same flight delay.
                if (position != 0 && position != 5 && position != 6 && position != -1)
                {
                    allTimers[4] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                    allTimers[4].Elapsed += new ElapsedEventHandler(playerTable);
                    allTimers[4].AutoReset = false;
                    allTimers[4].Start();
                }
                else if (role != "client")
                {
                    allTimers[27] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                    allTimers[27].Elapsed += new ElapsedEventHandler(playerWon);
                    allTimers[27].AutoReset = false;
                    allTimers[27].Start();
                }

                // compLock reopens only at the computer's next CompTableBounces or serve, so
                // repeated compHit events meanwhile are ignored.
                compLock = true;

                state = actualState;

                if (mode != "private")
                {
                    App.Socket.EmitMessage(new Packet
                    {
                        RoomId = Settings.RoomId,
                        State = actualState,
                        Time = gameSpeed,
                        Position = position,
                    });
                }
            }
            else if (state == "compServe" && !compLock) // First hit after serve
            {
                if (mode != "private")
                {
                    // Tutorial rounds 2 and 3 aim the serve at lane 3 or 2 and tell the player
                    // which stroke to use.
                    if (isTutorial)
                    {
                        if (tutorialRound == 2)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                title.Text = "You hit a forehand!";
                            });
                            position = 3;
                        }
                        else if (tutorialRound == 3)
                        {
                            Device.BeginInvokeOnMainThread(() =>
                            {
                                title.Text = "You hit a backhand!";
                            });
                            position = 2;
                        }
                    }
                    else
                    {
                        position = CalculatePosition(servePosition, gameSpeed, new Random().Next(2) == 0 ? PaddlePosition.Left : PaddlePosition.Right);
                    }
                }

                if (mode != "private" || playAllSounds)
                {
                    PlaySound(compHitSound, hitPosition);
                }

                if (allTimers[26] != null)
                {
                    allTimers[26].Stop();
                }

                // Slot 5 carries the serve to the computer's own half first; CompTableBounces then
                // sends it on to the player.
                allTimers[5] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                allTimers[5].Elapsed += new ElapsedEventHandler(compTable);
                allTimers[5].AutoReset = false;
                allTimers[5].Start();

                state = actualState;
                compLock = true;

                if (mode != "private")
                {
                    App.Socket.EmitMessage(new Packet
                    {
                        RoomId = Settings.RoomId,
                        State = actualState,
                        Time = gameSpeed,
                        Position = position,
                        Title = ""
                    });
                }
            }
        }

        /// <summary>
        /// Ball touching the computer's half. After a computer stroke (state "compHit") it is the
        /// serve's first bounce, and slot 2 carries the ball to the player's half. After a player
        /// stroke or serve bounce the computer may return: compLock opens, slot 27 gives the player
        /// the point if no return follows in time, and outside private mode slot 3 schedules the
        /// computer's stroke only while it has returns left.
        /// </summary>
        private void CompTableBounces(string actualState)
        {
            if (state == "compHit") // Comp touched table after hit
            {
                int playAfterBounceSoundIndex;

                if (position > servePosition)
                {
                    playAfterBounceSoundIndex = position - 1;
                }
                else if (position < servePosition)
                {
                    playAfterBounceSoundIndex = position + 1;
                }
                else
                {
                    playAfterBounceSoundIndex = position;
                }

                if (mode != "private" || playAllSounds)
                {
                    PlaySound(tableSound, playAfterBounceSoundIndex);
                }

                allTimers[2] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                allTimers[2].Elapsed += new ElapsedEventHandler(playerTable);
                allTimers[2].AutoReset = false;
                allTimers[2].Start();

                state = actualState;
            }
            else if (state == "playerHit" || state == "playerTable") // Info Timeout, Comp should hit after this timeout
            {
                compLock = false;

                if (mode != "private" || playAllSounds)
                {
                    PlaySound(tableSound, position);
                }

                if (role != "client")
                {
                    // Private matches allow delayForHit (800 ms) for the remote stroke to arrive,
                    // other modes timeForHit (700 ms).
                    allTimers[27] = new Timer(mode == "private" ? delayForHit : timeForHit);
                    allTimers[27].Elapsed += new ElapsedEventHandler(playerWon);
                    allTimers[27].AutoReset = false;
                    allTimers[27].Start();
                }

                state = actualState;

                if (mode != "private")
                {
                    if (isTutorial)
                    {
                        // The player must make two returns in round 4 and three in round 5; once
                        // tutorialHits reaches that count the computer stops hitting and slot 27
                        // gives the player the point and the next lesson.
                        if (tutorialRound == 4 && tutorialHits < 2)
                        {
                            allTimers[3] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                            allTimers[3].Elapsed += new ElapsedEventHandler(compHit);
                            allTimers[3].AutoReset = false;
                            allTimers[3].Start();
                        }
                        else if (tutorialRound == 5 && tutorialHits < 3)
                        {
                            allTimers[3] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                            allTimers[3].Elapsed += new ElapsedEventHandler(compHit);
                            allTimers[3].AutoReset = false;
                            allTimers[3].Start();
                        }
                    }
                    else if (compHitsLeft > 0)
                    {
                        // A fresh speed is drawn for each computer return; CompHits then clamps it
                        // to 300..500.
                        gameSpeed = roundConfig.BallSpeed[0] + new Random().Next(roundConfig.BallSpeed[1] - roundConfig.BallSpeed[0]);

                        allTimers[3] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                        allTimers[3].Elapsed += new ElapsedEventHandler(compHit);
                        allTimers[3].AutoReset = false;
                        allTimers[3].Start();
                    }
                }
            }
        }

        /// <summary>
        /// Player swing, ignored while playerLock is set. It first stops the miss timer and swing
        /// clock, then handles a return (state "playerTable") or a serve (state "playerServe").
        /// hitsReturn marks a counted swing: the lock closes, the paddle hides, vibration fires and
        /// the stroke is sent. A client reports its stroke as "compHit" with a mirrored lane, which
        /// the server's handler feeds into its own CompHits.
        /// </summary>
        private void PlayerHits(string actualState)
        {
            bool hitsReturn = false;

            if (!playerLock)
            {
                if (allTimers[28] != null)
                {
                    allTimers[28].Stop();
                }

                if (allTimers[29] != null)
                {
                    allTimers[29].Stop();
                }

                if (state == "playerTable") // Player hits the ball
                {
                    if (!hitsReturn)
                    {
                        // In private matches the swing time becomes the ball speed, clamped to
                        // 300..500 ms; e.g. a swing after 700 ms gives 500.
                        if (mode == "private")
                        {
                            if (playerSpeed < 300)
                            {
                                gameSpeed = 300;
                            }
                            else if (playerSpeed > 500)
                            {
                                gameSpeed = 500;
                            }
                            else
                            {
                                gameSpeed = playerSpeed;
                            }
                        }

                        // A quick return, under 300 ms, sets up an attack with chance 1 in
                        // roundConfig.AttackGrade; e.g. 4 gives one try in four.
                        if (mode != "private")
                        {
                            if (playerSpeed < 300)
                            {
                                if (new Random().Next(roundConfig.AttackGrade) == 0)
                                {
                                    attackSucceeds = true;
                                }
                            }
                            else
                            {
                                attackSucceeds = false;
                            }
                        }

                        // Rounds 2 and 3 accept only the taught stroke (Right for the forehand,
                        // Left for the backhand); a different swing leaves hitsReturn false and
                        // playerLock open, so the player may swing again.
                        if (isTutorial)
                        {
                            if (tutorialRound == 2 && paddlePosition == PaddlePosition.Right)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    title.Text = "";
                                });
                                DependencyService.Get<IAudio>().Play(playerHitSound[3], false);

                                allTimers[0] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[0].Elapsed += new ElapsedEventHandler(compTable);
                                allTimers[0].AutoReset = false;
                                allTimers[0].Start();
                                hitsReturn = true;
                            }
                            else if (tutorialRound == 3 && paddlePosition == PaddlePosition.Left)
                            {
                                Device.BeginInvokeOnMainThread(() =>
                                {
                                    title.Text = "";
                                });
                                DependencyService.Get<IAudio>().Play(playerHitSound[2], false);

                                allTimers[0] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[0].Elapsed += new ElapsedEventHandler(compTable);
                                allTimers[0].AutoReset = false;
                                allTimers[0].Start();
                                hitsReturn = true;
                            }
                            else if (tutorialRound == 4 || tutorialRound == 5)
                            {
                                tutorialHits++;
                                DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                                position = paddlePosition == PaddlePosition.Right ? 2 : 3;
                                allTimers[0] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[0].Elapsed += new ElapsedEventHandler(compTable);
                                allTimers[0].AutoReset = false;
                                allTimers[0].Start();
                                hitsReturn = true;
                            }
                        }
                        else
                        {
                            DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                            // Rally returns use the swing time, not gameSpeed, to pick the lane:
                            // from lane 2 a Right swing after 400 ms stays on lane 2, while one
                            // after 300 ms goes wide to lane 1.
                            position = CalculatePosition(position, playerSpeed, paddlePosition);

                            if (position != 0 && position != 5 && position != 6 && position != -1)
                            {
                                allTimers[0] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[0].Elapsed += new ElapsedEventHandler(compTable);
                                allTimers[0].AutoReset = false;
                                allTimers[0].Start();
                                hitPosition = position;
                            }
                            else if (role != "client")
                            {
                                // An out-lane is the player's miss: the non-client side gives the
                                // computer the point after timeForHit.
                                allTimers[28] = new Timer(timeForHit);
                                allTimers[28].Elapsed += new ElapsedEventHandler(compWon);
                                allTimers[28].AutoReset = false;
                                allTimers[28].Start();
                            }

                            if (mode != "private")
                            {
                                compHitsLeft--;
                            }

                            hitsReturn = true;
                        }
                    }

                    if (hitsReturn)
                    {
                        playerLock = true;

                        HideAnimatedPaddle(true);

                        if (vibrate)
                        {
                            Vibrate();
                        }

                        playerSpeed = 0;

                        state = actualState;

                        if (role == "client")
                        {
                            App.Socket.EmitMessage(new Packet
                            {
                                RoomId = Settings.RoomId,
                                State = "compHit",
                                Time = gameSpeed,
                                Position = 5 - position,
                            });
                        }
                        else
                        {
                            App.Socket.EmitMessage(new Packet
                            {
                                RoomId = Settings.RoomId,
                                State = actualState,
                                Time = gameSpeed,
                                Position = position,
                            });
                        }
                    }
                }
                else if (state == "playerServe") // Player serves the ball
                {
                    if (!hitsReturn)
                    {
                        // The serve clock wraps every 2000 ms before clamping, e.g. 2300 becomes
                        // 300 and 2400 becomes 400.
                        playerSpeed %= 2000;
                        if (playerSpeed < 300)
                        {
                            gameSpeed = 300;
                        }
                        else if (playerSpeed > 500)
                        {
                            gameSpeed = 500;
                        }
                        else
                        {
                            gameSpeed = playerSpeed;
                        }

                        if (isTutorial)
                        {
                            if (tutorialRound == 0)
                            {
                                DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                                position = 2;

                                allTimers[1] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[1].Elapsed += new ElapsedEventHandler(playerTable);
                                allTimers[1].AutoReset = false;
                                allTimers[1].Start();

                                hitsReturn = true;
                            }
                            else if (tutorialRound == 1)
                            {
                                DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                                position = 3;

                                allTimers[1] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[1].Elapsed += new ElapsedEventHandler(playerTable);
                                allTimers[1].AutoReset = false;
                                allTimers[1].Start();

                                hitsReturn = true;
                            }
                            else if (tutorialRound == 4 || tutorialRound == 5)
                            {
                                DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                                position = paddlePosition == PaddlePosition.Right ? 2 : 3;

                                allTimers[1] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                                allTimers[1].Elapsed += new ElapsedEventHandler(playerTable);
                                allTimers[1].AutoReset = false;
                                allTimers[1].Start();

                                hitsReturn = true;
                            }
                        }
                        else
                        {
                            DependencyService.Get<IAudio>().Play(playerHitSound[paddlePosition == PaddlePosition.Right ? 3 : 2], false);
                            // servePosition is 2 or 3 here and Up swings are ignored during a
                            // serve, so a serve lands on lanes 1 to 4.
                            position = CalculatePosition(servePosition, gameSpeed, paddlePosition);

                            if (allTimers[25] != null)
                            {
                                allTimers[25].Stop();
                            }

                            allTimers[1] = new Timer(gameSpeed > 0 ? gameSpeed : 1);
                            allTimers[1].Elapsed += new ElapsedEventHandler(playerTable);
                            allTimers[1].AutoReset = false;
                            allTimers[1].Start();

                            if (mode != "private")
                            {
                                compHitsLeft--;
                            }

                            hitsReturn = true;

                        }

                        hitPosition = position;
                    }

                    if (hitsReturn)
                    {
                        playerLock = true;

                        HideAnimatedPaddle(true);

                        Device.BeginInvokeOnMainThread(() =>
                        {
                            title.Text = "";
                        });

                        if (vibrate)
                        {
                            Vibrate();
                        }

                        playerSpeed = 0;

                        state = actualState;

                        if (role == "client")
                        {
                            App.Socket.EmitMessage(new Packet
                            {
                                RoomId = Settings.RoomId,
                                State = "compHit",
                                Time = gameSpeed,
                                Position = 5 - position,
                                Title = "",
                            });
                        }
                        else
                        {
                            App.Socket.EmitMessage(new Packet
                            {
                                RoomId = Settings.RoomId,
                                State = actualState,
                                Time = gameSpeed,
                                Position = position,
                                Title = ""
                            });
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Swing-clock tick from slot 29, every 100 ms on a timer thread.
        /// </summary>
        private void countPlayerSpeed(object source, ElapsedEventArgs e)
        {
            playerSpeed += 100;
        }

        /// <summary>
        /// Next lane from current lane, swing and speed. From middle lanes 2 and 3, Right gives 2
        /// and Left 3 above 300, or the wider 1 and 4 at 300 or less. From a corner the swing to
        /// the near side goes out (lane 1 Right gives 0, lane 4 Left gives 5) and the other side
        /// acts like a middle lane. Up gives 6 and Down 5 from lanes 1 to 4; out-lanes return
        /// unchanged.
        /// </summary>
        private int CalculatePosition(int oldPosition, int speed, PaddlePosition paddlePosition)
        {
            int newPosition = oldPosition;

            if (oldPosition == 1)
            {
                if (paddlePosition == PaddlePosition.Left)
                {
                    if (speed > 300)
                    {
                        newPosition = 3;
                    }
                    else
                    {
                        newPosition = 4;
                    }
                }
                else if (paddlePosition == PaddlePosition.Right)
                {
                    newPosition = 0;
                }
                else if (paddlePosition == PaddlePosition.Up)
                {
                    newPosition = 6;
                }
                else if (paddlePosition == PaddlePosition.Down)
                {
                    newPosition = 5;
                }
            }
            else if (oldPosition == 2)
            {
                if (paddlePosition == PaddlePosition.Right)
                {
                    if (speed > 300)
                    {
                        newPosition = 2;
                    }
                    else
                    {
                        newPosition = 1;
                    }
                }
                else if (paddlePosition == PaddlePosition.Left)
                {
                    if (speed > 300)
                    {
                        newPosition = 3;
                    }
                    else
                    {
                        newPosition = 4;
                    }
                }
                else if (paddlePosition == PaddlePosition.Up)
                {
                    newPosition = 6;
                }
                else if (paddlePosition == PaddlePosition.Down)
                {
                    newPosition = 5;
                }
            }
            else if (oldPosition == 3)
            {
                if (paddlePosition == PaddlePosition.Right)
                {
                    if (speed > 300)
                    {
                        newPosition = 2;
                    }
                    else
                    {
                        newPosition = 1;
                    }
                }
                else if (paddlePosition == PaddlePosition.Left)
                {
                    if (speed > 300)
                    {
                        newPosition = 3;
                    }
                    else
                    {
                        newPosition = 4;
                    }
                }
                else if (paddlePosition == PaddlePosition.Up)
                {
                    newPosition = 6;
                }
                else if (paddlePosition == PaddlePosition.Down)
                {
                    newPosition = 5;
                }
            }
            else if (oldPosition == 4)
            {
                if (paddlePosition == PaddlePosition.Left)
                {
                    newPosition = 5;
                }
                else if (paddlePosition == PaddlePosition.Right)
                {
                    if (speed > 300)
                    {
                        newPosition = 2;
                    }
                    else
                    {
                        newPosition = 1;
                    }
                }
                else if (paddlePosition == PaddlePosition.Up)
                {
                    newPosition = 6;
                }
                else if (paddlePosition == PaddlePosition.Down)
                {
                    newPosition = 5;
                }
            }

            return newPosition;
        }

        /// <summary>
        /// Timer Elapsed adapters: each turns a timer firing into the matching UpdateState event on
        /// the timer's thread.
        /// </summary>
        private void compTable(object source, ElapsedEventArgs e)
        {
            UpdateState("compTable");
        }

        private void compHit(object source, ElapsedEventArgs e)
        {
            UpdateState("compHit");
        }

        private void compWon(object source, ElapsedEventArgs e)
        {
            UpdateState("compWon");
        }

        private void playerTable(object source, ElapsedEventArgs e)
        {
            UpdateState("playerTable");
        }

        private void playerHit(object source, ElapsedEventArgs e)
        {
            UpdateState("playerHit");
        }

        private void playerWon(object source, ElapsedEventArgs e)
        {
            UpdateState("playerWon");
        }

        private void scoresCount(object source, ElapsedEventArgs e)
        {
            UpdateState("scoresCount");
        }

        private void playerServe(object source, ElapsedEventArgs e)
        {
            UpdateState("playerServe");
        }

        private void compServe(object source, ElapsedEventArgs e)
        {
            UpdateState("compServe");
        }

        private void playerWinner(object source, ElapsedEventArgs e)
        {
            UpdateState("playerWinner");
        }

        private void compWinner(object source, ElapsedEventArgs e)
        {
            UpdateState("compWinner");
        }

        /// <summary>
        /// Speaks the current score for each side; PlaySound ignores scores above 10.
        /// </summary>
        private void playPlayerScores(object source, ElapsedEventArgs e)
        {
            PlaySound(scoresSound, playerScores);
        }

        private void playCompScores(object source, ElapsedEventArgs e)
        {
            PlaySound(scoresSound, compScores);
        }

        private void playDeuce(object source, ElapsedEventArgs e)
        {
            DependencyService.Get<IAudio>().Play(deuceSound, false);
        }

        private void playYouLose(object source, ElapsedEventArgs e)
        {
            DependencyService.Get<IAudio>().Play(youLoseSound, false);
        }

        private void playYouWon(object source, ElapsedEventArgs e)
        {
            DependencyService.Get<IAudio>().Play(youWonSound, false);
        }

        private void playYouServe(object source, ElapsedEventArgs e)
        {
            DependencyService.Get<IAudio>().Play(youServeSound, false);
        }

        private void playYouAreWinner()
        {
            DependencyService.Get<IAudio>().Play(youAreWinnerSound, false);
        }

        private void playYouAreLoser()
        {
            DependencyService.Get<IAudio>().Play(youAreLoserSound, false);
        }

        /// <summary>
        /// Plays sounds[index] through the platform IAudio service and does nothing for an index
        /// outside the array, such as a score over 10.
        /// </summary>
        private static void PlaySound(string[] sounds, int index)
        {
            if (index >= 0 && index < sounds.Length)
            {
                DependencyService.Get<IAudio>().Play(sounds[index], false);
            }
        }

        /// <summary>
        /// Resets a match for a first game or a rematch. In private mode the server's player or the
        /// client's computer gets three serves, ScoresCount using one before the first point, and
        /// scores are zeroed on the main thread. Other modes take the first server from
        /// Settings.IsPlayerServes, emit GameConfig and Score, and start the schedule at once.
        /// </summary>
        private void InitGame()
        {
            isDeuce = false;

            if (mode == "private")
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    playerScores = 0;
                    compScores = 0;
                    playerScoresText.Text = playerScores.ToString();
                    compScoresText.Text = compScores.ToString();
                    title.Text = "";
                });

                if (role == "server")
                {
                    playerServes = 3;
                    compServes = 0;

                    playerBall1.IsVisible = true;
                    playerBall2.IsVisible = true;
                    compBall1.IsVisible = false;
                    compBall2.IsVisible = false;
                }
                else if (role == "client")
                {
                    playerServes = 0;
                    compServes = 3;

                    compBall1.IsVisible = true;
                    compBall2.IsVisible = true;
                    playerBall1.IsVisible = false;
                    playerBall2.IsVisible = false;
                }
            }
            else
            {
                Device.BeginInvokeOnMainThread(() =>
                {
                    playerNameText.Text = playerName;
                    compNameText.Text = compName;

                    if (isTutorial)
                    {
                        playerServes = 3;
                        compServes = 0;
                    }
                    else
                    {
                        playerScores = 0;
                        compScores = 0;
                        playerScoresText.Text = playerScores.ToString();
                        compScoresText.Text = compScores.ToString();
                    }
                });

                if (isPlayerServes && !isTutorial)
                {
                    playerServes = 3;
                    compServes = 0;
                    playerBall1.IsVisible = true;
                    playerBall2.IsVisible = true;
                    compBall1.IsVisible = false;
                    compBall2.IsVisible = false;
                }
                else
                {
                    playerServes = 0;
                    compServes = 3;
                    compBall1.IsVisible = true;
                    compBall2.IsVisible = true;
                    playerBall1.IsVisible = false;
                    playerBall2.IsVisible = false;
                }

                App.Socket.EmitMessage(new GameConfig
                {
                    RoomId = Settings.RoomId,
                    UserId = App.Socket.GetUserId(),
                    PlayerName = playerName,
                    CompName = compName,
                    GameColors = gameColors,
                    Mode = mode,
                    Role = role,
                });

                App.Socket.EmitMessage(new Score
                {
                    RoomId = Settings.RoomId,
                    Title = "",
                    PlayerScores = playerScores,
                    CompScores = compScores,
                    PlayerServes = playerServes,
                    CompServes = compServes
                });

                StartGame();
            }

            // Only the private server acts after this 6 s wait; its GameConfig makes the client
            // echo its own and call StartGame.
            Device.InvokeOnMainThreadAsync(async () =>
            {
                await Task.Delay(6000);

                if (role == "server")
                {
                    App.Socket.EmitMessage(new Score
                    {
                        RoomId = Settings.RoomId,
                        Title = "",
                        PlayerScores = playerScores,
                        CompScores = compScores,
                        PlayerServes = playerServes,
                        CompServes = compServes
                    });

                    App.Socket.EmitMessage(new GameConfig
                    {
                        RoomId = Settings.RoomId,
                        UserId = App.Socket.GetUserId(),
                        PlayerName = playerName,
                        CompName = compName,
                        Mode = mode,
                        Role = role,
                    });

                    StartGame();
                }
            });
        }

        /// <summary>
        /// The first ScoresCount runs 9 s later and sets up and schedules the first serve.
        /// </summary>
        private void StartGame()
        {
            allTimers[21] = new Timer(9000);
            allTimers[21].Elapsed += new ElapsedEventHandler(scoresCount);
            allTimers[21].AutoReset = false;
            allTimers[21].Start();
        }

        /// <summary>
        /// Turns accelerometer readings into swings. For a right-hander Z between 1.1 and 2 is one
        /// side and Z below -1 the other; X above 0.8 gives Right or Left, and X between 0.3 and
        /// 0.8 gives Up, which is ignored while a serve is pending. Left-handers use negative X and
        /// swapped Z sides. Every reading in a zone raises playerHit, relying on playerLock to
        /// count a swing once.
        /// </summary>
        private void startAccelerometer()
        {
            Accelerometer.ReadingChanged += (object sender, AccelerometerChangedEventArgs e) =>
            {
                var data = e.Reading;
                if (data.Acceleration.Z > 1.1 && data.Acceleration.Z < 2 && data.Acceleration.X > 0.8 && !isLefthander ||
                    data.Acceleration.Z < -1 && data.Acceleration.Z < 2 && data.Acceleration.X < -0.8 && isLefthander)
                {
                    paddlePosition = PaddlePosition.Right;
                    UpdateState("playerHit");
                }
                else if (data.Acceleration.Z < -1 && data.Acceleration.Z < 2 && data.Acceleration.X > 0.8 && !isLefthander ||
                    data.Acceleration.Z > 1.1 && data.Acceleration.Z < 2 && data.Acceleration.X < -0.8 && isLefthander)
                {
                    paddlePosition = PaddlePosition.Left;
                    UpdateState("playerHit");
                }
                else if (data.Acceleration.Z > 1.1 && data.Acceleration.Z < 2 && data.Acceleration.X <= 0.8 && data.Acceleration.X > 0.3 && !isLefthander ||
                    data.Acceleration.Z < -1 && data.Acceleration.Z < 2 && data.Acceleration.X >= -0.8 && data.Acceleration.X < -0.3 && isLefthander)
                {
                    if (state != "playerServe" && state != "compServe")
                    {
                        paddlePosition = PaddlePosition.Up;
                        UpdateState("playerHit");
                    }
                }
                else if (data.Acceleration.Z < -1 && data.Acceleration.Z < 2 && data.Acceleration.X <= 0.8 && data.Acceleration.X > 0.3 && !isLefthander ||
                    data.Acceleration.Z > 1.1 && data.Acceleration.Z < 2 && data.Acceleration.X >= -0.8 && data.Acceleration.X < -0.3 && isLefthander)
                {
                    if (state != "playerServe" && state != "compServe")
                    {
                        paddlePosition = PaddlePosition.Up;
                        UpdateState("playerHit");
                    }
                }
            };

            // The reading handler stays attached even if starting fails; an unsupported device
            // gets an alert and returns to the root page.
            try
            {
                if (!Accelerometer.IsMonitoring)
                {
                    Accelerometer.Start(SensorSpeed.Game);
                }
            }
            catch (FeatureNotSupportedException)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert("Not support", "Accelerometer is not supported on your device", "OK");
                    await Navigation.PopToRootAsync(false);
                });
            }
        }

        private void autolanPlayerJoined(object param)
        {
        }

        private void autolanPlayerDropped(object param)
        {
        }

        private void autolanServerReceived(object param)
        {
        }

        private void startServer()
        {
        }

        private void autolanConnected(object param)
        {
        }

        private void autolanServerFound(object param)
        {
        }

        private void autolanDisconnected(object param)
        {
        }

        private void autolanClientReceived(object param)
        {
        }

        private void autolanConnectionFailed(object param)
        {
        }

        private void startClient()
        {
        }

        /// <summary>
        /// Disables and disposes every armed slot; references stay in the array. An Elapsed
        /// callback already running still finishes, and GoHome, Next and Skip also clear state so
        /// the state-checking handlers ignore such late events.
        /// </summary>
        private void CancelAllTimers()
        {
            foreach (System.Timers.Timer timer in allTimers)
            {
                if (timer != null)
                {
                    timer.Enabled = false;
                    timer.Stop();
                    timer.Close();
                    timer.Dispose();
                }
            }
        }

        /// <summary>
        /// Asks for confirmation before leaving; OnBackButtonPressed also routes here.
        /// </summary>
        private async void BackButton_ClickedAsync(object sender, EventArgs e)
        {
            if (await DisplayAlert("Exit", "Do you really want to exit to main menu?", "Yes", "No"))
            {
                GoHome();
            }
        }

        /// <summary>
        /// Leaves the match for HomePage: logs the score, stops all timers and the sensor, emits
        /// Leave, which makes the opponent's handler alert and go home too, detaches the reconnect
        /// handler and restarts the looping theme music.
        /// </summary>
        public async void GoHome()
        {
            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            analytics?.LogEvent("draratec_game_canceled", playerScores.ToString(), compScores.ToString());

            state = string.Empty;
            compScores = 11;

            CancelAllTimers();
            Settings.Won = false;

            try
            {
                Accelerometer.Stop();
            }
            catch (FeatureNotSupportedException)
            {
                Device.BeginInvokeOnMainThread(async () =>
                {
                    await this.DisplayAlert("Not support", "Accelerometer is not supported on your device", "OK");
                    await Navigation.PopToRootAsync(false);
                });
            }

            App.Socket.EmitMessage(new ChatStatus
            {
                RoomId = Settings.RoomId,
                Status = Status.Leave
            });
            App.Socket.socket.OnConnected -= Socket_OnConnected;

            DependencyService.Get<IAudio>().Play("sounds/themeFirstPart.wav", true);
            Application.Current.MainPage = new NavigationPage(new Pages.HomePage());
        }

        private void SkipButton_Clicked(object sender, EventArgs e)
        {
            var analytics = DependencyService.Get<IFirebaseAnalyticsService>();
            analytics?.LogEvent("draratec_skiptutorial_clicked");

            // Leaves the tutorial's game as Next and Back leave theirs, so no serve or swing goes on
            // behind PlayersPage.
            state = string.Empty;
            CancelAllTimers();
            SkipTutorial();
        }

        /// <summary>
        /// Tears the finished match down on the main thread and opens the next: outside private
        /// mode a new GamePage for Constants.ROUND_CONFIGS[Settings.Round], which PlayerIsWinner
        /// has already advanced after a win, is pushed; private matches return to HomePage. The new
        /// page's constructor starts the accelerometer again.
        /// </summary>
        private void NextButton_Clicked(object sender, EventArgs e)
        {
            Device.BeginInvokeOnMainThread(async () =>
            {
                state = string.Empty;
                CancelAllTimers();

                try
                {
                    Accelerometer.Stop();
                }
                catch (FeatureNotSupportedException)
                {
                    Device.BeginInvokeOnMainThread(async () =>
                    {
                        await this.DisplayAlert("Not support", "Accelerometer is not supported on your device", "OK");
                        await Navigation.PopToRootAsync(false);
                    });
                }

                App.Socket.socket.OnConnected -= Socket_OnConnected;

                if (mode != "private")
                {
                    await Navigation.PushAsync(new GamePage(Constants.ROUND_CONFIGS[Settings.Round]), false);
                }
                else
                {
                    Application.Current.MainPage = new NavigationPage(new Pages.HomePage());
                }
            });
        }
    }
}
