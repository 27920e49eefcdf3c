/*
 * Message carrying a Token string under JSON key "token", always typed "AuthToken".
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class AuthToken : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "AuthToken";

        [JsonPropertyName("token")] public string Token { get; set; }
    }
}
