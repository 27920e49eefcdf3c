using System.Text.Json.Serialization;

namespace draratec.Models
{
    /// <summary>
    /// One pair of an Info message's Dict.
    /// </summary>
    public class KeyValue
    {
        [JsonPropertyName("key")] public string Key { get; set; }

        [JsonPropertyName("value")] public string Value { get; set; }
    }
}
