using System.Text.Json;

namespace Peach.Ai.Chat.Sdk.Tools.Models
{
    /// <summary>
    /// A JSON-RPC 2.0 request or notification (no id).
    /// </summary>
    public class JsonRpcRequest
    {
        public JsonElement? Id     { get; set; }
        public string       Method { get; set; }
        public JsonElement  Params { get; set; }
    }
}
