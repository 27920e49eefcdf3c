/*
 * Plain settings holder with no Message base and no JSON name attributes.
 */
namespace draratec.Models
{
    public class RoundConfig
    {
        /// <summary>
        /// NumOfHits and BallSpeed are arrays with no length rule enforced here.
        /// </summary>
        public int[] NumOfHits { get; set; }

        public int[] BallSpeed { get; set; }

        public int AttackGrade { get; set; }

        public string CompName { get; set; }

        public int GameColors { get; set; }
    }
}
