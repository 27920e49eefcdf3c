/*
 * Plain holder for a text value; unlike the messages, it has no TypeName.
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class Content
    {
        [JsonPropertyName("text")] public string Text { get; set; }
    }
}
