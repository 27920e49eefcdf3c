/*
 * Message pairing a RoomId and UserId with Dict, an array of KeyValue entries that keeps their
 * order.
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class Info : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "Info";

        [JsonPropertyName("roomId")] public string RoomId { get; set; }

        [JsonPropertyName("userId")] public string UserId { get; set; }

        [JsonPropertyName("dict")] public KeyValue[] Dict { get; set; }
    }
}
