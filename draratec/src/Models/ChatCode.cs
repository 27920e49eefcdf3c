using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class ChatCode : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "ChatCode";

        /// <summary>
        /// The code the screen shows, read from the link's "c" query.
        /// </summary>
        [JsonPropertyName("code")] public string Code { get; set; }

        [JsonPropertyName("token")] public string Token { get; set; }
    }
}
