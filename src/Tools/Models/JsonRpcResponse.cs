/*
 * Builds JSON-RPC 2.0 replies. Success sets only the result and Failure only the error, and each
 * of these two members is left out of the JSON whenever it is null.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Peach.Ai.Chat.Sdk.Tools.Models
{
    /// <summary>
    /// A JSON-RPC 2.0 response: either a result or an error.
    /// </summary>
    public class JsonRpcResponse
    {
        /// <summary>
        /// Get-only and fixed, so "2.0" is written for every reply.
        /// </summary>
        [JsonPropertyName("jsonrpc")]
        public string JsonRpc => "2.0";

        /// <summary>
        /// Unlike result and error, this is written even when null. A request with no readable id
        /// is therefore answered with "id": null.
        /// </summary>
        [JsonPropertyName("id")]
        public JsonElement? Id { get; set; }

        [JsonPropertyName("result")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public object Result { get; set; }

        [JsonPropertyName("error")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public JsonRpcError Error { get; set; }

        public static JsonRpcResponse Success(JsonElement? id, object result)
        {
            return new JsonRpcResponse { Id = id, Result = result };
        }

        public static JsonRpcResponse Failure(JsonElement? id, int code, string message)
        {
            return new JsonRpcResponse { Id = id, Error = new JsonRpcError { Code = code, Message = message } };
        }
    }

    public class JsonRpcError
    {
        [JsonPropertyName("code")]
        public int    Code    { get; set; }

        [JsonPropertyName("message")]
        public string Message { get; set; }
    }
}
