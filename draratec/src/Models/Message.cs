/*
 * Base model; subclasses replace the settable TypeName with fixed names.
 */
using System.Text.Json.Serialization;

namespace draratec.Models
{
    public class Message
    {
        [JsonPropertyName("typeName")] public virtual string TypeName { get; set; }
    }
}
