/*
 * Holds the game's fixed settings: a link host, a backend address, a version string and the
 * ten-round single-play table. Each round in the table picks its values by index from small
 * private lookup arrays. Changing one entry in those arrays therefore changes every round that
 * indexes it.
 */
using Xamarin.Forms;

namespace draratec {
    public static class Constants {
        public static readonly string SHORT_URL = "game-link.example";

        /// <summary>
        /// Read once, when the class is first used. A null result (variable not set) falls back to
        /// the default address. An empty value is not null, so it is kept as it is.
        /// </summary>
        public static readonly string BACKEND_URL = System.Environment.GetEnvironmentVariable("BACKEND_URL") ?? "http://game-backend.example";
        public const string VERSION = "4.0.7";

        /// <summary>
        /// Static initializers run in textual order, so these arrays must stay above ROUND_CONFIGS;
        /// moved below it, they would still be null when the table is built. Rows are shared by
        /// reference, so NUM_OF_HITS[0] is the same array object in the first three rounds. The
        /// last row fills both slots with int.MaxValue.
        /// </summary>
        private static readonly int[][] NUM_OF_HITS = new int[][] { new int[] { 3, 11 }, new int[] { 7, 13 }, new int[] { 14, 20 }, new int[] { int.MaxValue, int.MaxValue } };
        private static readonly int[] BALL_SPEED = new int[] { 100, 200, 300, 400, 500, 600, 700 }; // BallSpeed
        private static readonly int[] ATTACK_GRADE = new int[] { 0, 1, 2, 3 }; // Attack power 

        /// <summary>
        /// Round i takes COMP_NAMES[i], so the ten names match the ten rounds one to one.
        /// </summary>
        private static readonly string[] COMP_NAMES = new string[] { "Lika", "Kay", "Jenny", "Lee", "Kate", "Nigel", "Susan", "Victor", "Milana", "Axel" };

        // For Single Play
        public static readonly Models.RoundConfig[] ROUND_CONFIGS =
        {
            new Models.RoundConfig() {
                // BallSpeed pairs two picks from BALL_SPEED; here indices 4 and 6 give {500, 700}.
                // Later rounds lower the picks, down to {100, 300} from the sixth round on, apart
                // from the seventh, which uses {100, 500}.
                NumOfHits = NUM_OF_HITS[0], BallSpeed = new int[] { BALL_SPEED[4], BALL_SPEED[6] }, AttackGrade = ATTACK_GRADE[0],
                CompName = COMP_NAMES[0], GameColors = (int)Enums.GameColors.yellow
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[0], BallSpeed = new int[] { BALL_SPEED[2], BALL_SPEED[6] }, AttackGrade = ATTACK_GRADE[0],
                CompName = COMP_NAMES[1], GameColors = (int)Enums.GameColors.blue
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[0], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[6] }, AttackGrade = ATTACK_GRADE[0],
                CompName = COMP_NAMES[2], GameColors = (int)Enums.GameColors.white
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[1], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[6] }, AttackGrade = ATTACK_GRADE[1],
                CompName = COMP_NAMES[3], GameColors = (int)Enums.GameColors.orange
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[1], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[4] }, AttackGrade = ATTACK_GRADE[1],
                CompName = COMP_NAMES[4], GameColors = (int)Enums.GameColors.green
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[1], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[2] }, AttackGrade = ATTACK_GRADE[1],
                CompName = COMP_NAMES[5], GameColors = (int)Enums.GameColors.pink
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[2], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[4] }, AttackGrade = ATTACK_GRADE[2],
                CompName = COMP_NAMES[6], GameColors = (int)Enums.GameColors.pixelGreen
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[2], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[2] }, AttackGrade = ATTACK_GRADE[2],
                CompName = COMP_NAMES[7], GameColors = (int)Enums.GameColors.pixelYellow
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[2], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[2] }, AttackGrade = ATTACK_GRADE[3],
                CompName = COMP_NAMES[8], GameColors = (int)Enums.GameColors.pixelOrange
            },
            new Models.RoundConfig() {
                NumOfHits = NUM_OF_HITS[3], BallSpeed = new int[] { BALL_SPEED[0], BALL_SPEED[2] }, AttackGrade = ATTACK_GRADE[3],
                CompName = COMP_NAMES[9], GameColors = (int)Enums.GameColors.pixelBlue
            },
        };
    }
}
