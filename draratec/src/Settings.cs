/*
 * Holds app-wide values as static properties. Most of them read and write Xamarin.Essentials
 * Preferences under a fixed key and return a default when nothing is stored, so they last across
 * launches. The auto-properties and SocketToken live only in memory and start at their initial
 * values each launch. Two setters do more than store: Round wraps its value, and CameraPermissions
 * logs an analytics event.
 */
using System;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace draratec
{
    public static class Settings
    {                
        // Player Name
        public static string PlayerName
        {
            get => Preferences.Get("playername_key", null);
            set => Preferences.Set("playername_key", value);
        }

        // Computer Names
        public static string[] CompNames { get; set; }

        // Has Vibration
        public static bool Vibrate {
            get => Preferences.Get("vibrate_key", true);
            set => Preferences.Set("vibrate_key", value);
        }

        // Is Lefthander
        public static bool IsLefthander
        {
            get => Preferences.Get("islefthander_key", false);
            set => Preferences.Set("islefthander_key", value);
        }

        // Always Play Sounds
        public static bool PlayAllSounds { get; set; }

        // Is Player Serves First
        public static bool IsPlayerServes
        {
            get => Preferences.Get("isplayerserves_key", false);
            set => Preferences.Set("isplayerserves_key", value);
        }

        // Game Mode
        public static string GameMode { get; set; }

        // Role
        public static string Role { get; set; }

        // Scores
        public static int PlayerPoints { get; set; }
        public static int CompPoints { get; set; }

        // Num of Games
        public static int NumOfGames { get; set; }

        // Has Tutorial
        public static bool HasTutorial
        {
            get => Preferences.Get("hastutorial_key", true);
            set => Preferences.Set("hastutorial_key", value);
        }

        // The Round of Tutorial
        public static int Round
        {
            get => Preferences.Get("round_key", 0);
            // The stored value wraps by the number of entries in Constants.ROUND_CONFIGS: with 3
            // entries, setting 4 stores 1 and setting 3 stores 0. A negative value keeps its sign
            // under %, and an empty array makes the setter throw DivideByZeroException.
            set => Preferences.Set("round_key", value % Constants.ROUND_CONFIGS.Length);
        }

        // Socket Token
        private static string _socketToken = "request";
        /// <summary>
        /// Starts as "request", matching ChatSocketService's default token; the SetToken method of
        /// each socket service updates it, and it is not written to Preferences.
        /// </summary>
        public static string SocketToken { get => _socketToken; set => _socketToken = value; }

        // Room Id
        public static string RoomId { get; set; }

        // Has won the game
        public static bool Won { get; set; }

        // Invited Room Id
        public static string InvitedRoomId { get; set; }

        // Chat Code
        public static string ChatCode { get; set; }

        // Camera Permissions
        public static string CameraPermissions
        {
            get => Preferences.Get("camerapermissions_key", "");
            set
            {
                // The old value must be read before Preferences.Set, otherwise the comparison
                // below would always see the new value.
                string previous = CameraPermissions;
                Preferences.Set("camerapermissions_key", value);

                // The event fires only when the value changes to something non-empty; clearing it
                // or setting the same value logs nothing. If no analytics service is registered,
                // Get returns null and the ?. skips the call.
                if (previous != value && value != "")
                {
                    DependencyService.Get<Services.IFirebaseAnalyticsService>()?.LogEvent("draratec_permissions_camera_value");
                }
            }
        }

        // Running App Days
        public static DateTime LastAppStart
        {
            // DateTime.MinValue is returned until a start has been stored.
            get => Preferences.Get("lastappstart_key", DateTime.MinValue);
            set => Preferences.Set("lastappstart_key", value);
        }

        public static bool Has0DayRetention
        {
            get => Preferences.Get("has0dayretention_key", false);
            set => Preferences.Set("has0dayretention_key", value);
        }

        public static bool Has1DayRetention
        {
            get => Preferences.Get("has1dayretention_key", false);
            set => Preferences.Set("has1dayretention_key", value);
        }

        public static bool Has7DaysRetention
        {
            get => Preferences.Get("has7daysretention_key", false);
            set => Preferences.Set("has7daysretention_key", value);
        }

        public static bool Has30DaysRetention
        {
            get => Preferences.Get("has30daysretention_key", false);
            set => Preferences.Set("has30daysretention_key", value);
        }

        // Disclaimer Terms and Conditions Agree
        public static bool TermsAndConditionsAgree
        {
            get => Preferences.Get("termsandconditionsagree_key", false);
            set => Preferences.Set("termsandconditionsagree_key", value);
        }

        // Privacy Policy Agree
        public static bool PrivacyPolicyAgree
        {
            get => Preferences.Get("privacypolicyagree_key", false);
            set => Preferences.Set("privacypolicyagree_key", value);
        }

        // Consent is over 13
        public static string IsOver13
        {
            // Stored as a string, with "" returned when no answer has been saved.
            get => Preferences.Get("isover13_key", "");
            set => Preferences.Set("isover13_key", value);
        }

        /// <summary>
        /// Derived rather than stored; HasTutorial defaults to true, so this reads false on a fresh
        /// install until HasTutorial is set to false.
        /// </summary>
        public static bool TutorialCompleted { get => !HasTutorial; }

        //Rate Preferences
        public static int AppStarts
        {
            get => Preferences.Get("appstarts_key", 0);
            set => Preferences.Set("appstarts_key", value);
        }

        public static bool RateShown
        {
            get => Preferences.Get("rateshown_key", false);
            set => Preferences.Set("rateshown_key", value);
        }
    }
}
