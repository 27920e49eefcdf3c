using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class Packet : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "Packet";

        [JsonPropertyName("roomId")] public string RoomId { get; set; }

        /// <summary>
        /// The state machine's event, e.g. "playerHit" or "compServe".
        /// </summary>
        [JsonPropertyName("state")] public string State { get; set; }

        [JsonPropertyName("time")] public int Time { get; set; }

        /// <summary>
        /// Where the ball lands: 1..4 on the table, 0, 5, 6 and -1 off it.
        /// </summary>
        [JsonPropertyName("position")] public int Position { get; set; }

        [JsonPropertyName("title")] public string Title { get; set; }
    }
}
