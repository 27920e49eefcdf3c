/*
 * Message carrying a titled score report for a room and user, with PlayerScores, CompScores,
 * PlayerServes and CompServes as integers.
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class Score : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "Score";

        [JsonPropertyName("roomId")] public string RoomId { get; set; }

        [JsonPropertyName("userId")] public string UserId { get; set; }

        [JsonPropertyName("title")] public string Title { get; set; }

        /// <summary>
        /// Each count is a plain int with no range check, so negative values pass through
        /// unchanged.
        /// </summary>
        [JsonPropertyName("playerScores")] public int PlayerScores { get; set; }

        [JsonPropertyName("compScores")] public int CompScores { get; set; }

        [JsonPropertyName("playerServes")] public int PlayerServes { get; set; }

        [JsonPropertyName("compServes")] public int CompServes { get; set; }
    }
}
