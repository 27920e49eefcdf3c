/*
 * Message pairing a RoomId with one Status enum value; its TypeName is always "ChatStatus".
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class ChatStatus : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "ChatStatus";

        [JsonPropertyName("roomId")] public string RoomId { get; set; }

        [JsonPropertyName("status")] public Status Status { get; set; }
    }
}
