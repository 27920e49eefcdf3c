/*
 * Message describing a game setup for a room and user: PlayerName and CompName, a GameColors
 * count, and Mode and Role as free strings.
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class GameConfig : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "GameConfig";

        [JsonPropertyName("roomId")] public string RoomId { get; set; }

        [JsonPropertyName("userId")] public string UserId { get; set; }

        [JsonPropertyName("playerName")] public string PlayerName { get; set; }

        [JsonPropertyName("compName")] public string CompName { get; set; }

        [JsonPropertyName("gameColors")] public int GameColors { get; set; }

        /// <summary>
        /// Mode and Role are unchecked strings, so any value the JSON carries is accepted.
        /// </summary>
        [JsonPropertyName("mode")] public string Mode { get; set; }

        [JsonPropertyName("role")] public string Role { get; set; }
    }
}
