using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peach.Ai.Chat.Sdk
{
    /// <summary>
    /// Message posted by the model; SessionID and ToolID come from BaseModel alongside the text and
    /// payload.
    /// </summary>
    public class AiGeneratedMessage : BaseModel
    {
        /// <summary>
        /// Narrative text the model emits.
        /// </summary>
        [JsonPropertyName("text")]
        public string Text { get; set; }

        /// <summary>
        /// Raw structured payload the model submitted.
        /// </summary>
        [JsonPropertyName("structured")]
        public JsonElement? Structured { get; set; }
    }
}
