/*
 * Message giving the lowest versions allowed on Android and iOS, fixed as "ServerConfig".
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class ServerConfig : Message
    {
        [JsonPropertyName("typeName")] public override string TypeName => "ServerConfig";

        /// <summary>
        /// Versions stay strings, so their format is never checked in this class.
        /// </summary>
        [JsonPropertyName("minAllowedVersionAndroid")]
        public string MinAllowedVersionAndroid { get; set; }

        [JsonPropertyName("minAllowedVersionIos")]
        public string MinAllowedVersionIos { get; set; }
    }
}
