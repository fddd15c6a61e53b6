/*
 * Base for host controllers that receive AI messages and expose tool methods. Tools are discovered
 * by HttpToolBuilder over the concrete controller type and served two ways: as a plain array on
 * GET tools, and through a JSON-RPC endpoint at mcp that answers initialize, tools/list and
 * tools/call. The mcp endpoint needs a bearer token that either validates as a session auth token
 * or equals a configured API key. A fresh tool builder is made for each request, and SessionID
 * re-reads the Authorization header on every access.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Peach.Ai.Chat.Sdk.Tools;
using Peach.Ai.Chat.Sdk.Tools.Models;

namespace Peach.Ai.Chat.Sdk
{
    public abstract class BasePeachAiController<T> : Controller
    {
        /// <summary>
        /// When this setting is absent or empty, only session auth tokens open the MCP endpoint.
        /// </summary>
        public const string McpApiKeySetting = "Brivavex:McpApiKey";

        [HttpPost]
        public abstract string ReceiveAiMessage(T model);

        [HttpGet("tools")]
        public HttpTool[] Tools()
        {
            return BuildTools();
        }

        /// <summary>
        /// Minimal MCP (Model Context Protocol) HTTP endpoint that reuses the generated
        /// tool definitions so the same tools can be registered in the AI vendor console
        /// as an MCP server. Supports the subset of JSON-RPC 2.0 the console needs:
        /// <c>initialize</c>, <c>tools/list</c> and <c>tools/call</c>.
        /// </summary>
        [HttpPost("mcp")]
        public async Task<IActionResult> Mcp([FromBody] JsonRpcRequest request)
        {
            // MCP is not a session channel — there is no session/tool to name in a path, so
            // this endpoint demands its own credential: either a session auth token or a
            // dedicated API key from Brivavex:McpApiKey.
            if (!IsMcpAuthorized())
            {
                // Authorization runs before the null-request check, so an unauthenticated request
                // with an empty body gets 401 rather than Invalid Request.
                Response.Headers["WWW-Authenticate"] = "Bearer realm=\"mcp\"";
                return StatusCode(StatusCodes.Status401Unauthorized, JsonRpcResponse.Failure(request?.Id, -32001, "Unauthorized: a valid bearer token is required."));
            }

            if (request == null || string.IsNullOrEmpty(request.Method))
            {
                return Ok(JsonRpcResponse.Failure(null, -32600, "Invalid Request"));
            }

            // A JSON-RPC notification has no id or a null id; only the unknown-method branch uses
            // this, answering 202 with no body, while known methods still reply.
            var isNotification = request.Id == null || request.Id.Value.ValueKind == JsonValueKind.Null;

            switch (request.Method)
            {
                case "initialize":
                    // serverInfo.name is the type name with "Controller" removed, e.g.
                    // WeatherController gives "Weather".
                    return Ok(JsonRpcResponse.Success(request.Id, new
                    {
                        protocolVersion = "2024-11-05",
                        capabilities = new { tools = new { } },
                        serverInfo = new { name = GetType().Name.Replace("Controller", ""), version = "1.0.0" },
                    }));

                case "tools/list":
                    return Ok(JsonRpcResponse.Success(request.Id, new
                    {
                        tools = BuildMcpTools(),
                    }));

                case "tools/call":
                    return Ok(await CallToolAsync(request));

                default:
                    if (isNotification) { return Accepted(); }
                    return Ok(JsonRpcResponse.Failure(request.Id, -32601, "Method not found: " + request.Method));
            }
        }

        private bool IsMcpAuthorized()
        {
            // A missing header or a non-Bearer scheme gives null and fails here.
            var token = GetBearerToken();
            if (string.IsNullOrEmpty(token))
            {
                return false;
            }

            // Session tokens are tried first, against the embedded callback key; the extracted ids
            // are discarded, only validity matters.
            if (AuthTokenBuilder.TryValidateAuthToken(token, out _, out _))
            {
                return true;
            }

            // IConfiguration is fetched from the request's services on each call, so a changed
            // setting applies without restart when the configuration source reloads.
            var configuration = HttpContext?.RequestServices?.GetService(typeof(IConfiguration)) as IConfiguration;
            var expected = configuration?[McpApiKeySetting];
            if (string.IsNullOrEmpty(expected))
            {
                return false;
            }

            // Returns false for different lengths; for equal lengths, run time does not depend on
            // where the bytes differ.
            return CryptographicOperations.FixedTimeEquals(
                Encoding.UTF8.GetBytes(token),
                Encoding.UTF8.GetBytes(expected));
        }

        private string GetBearerToken()
        {
            var header = Request?.Headers["Authorization"].ToString();
            // The scheme match ignores case and needs a space after "Bearer"; the rest is trimmed,
            // so "bearer  abc " yields "abc".
            if (string.IsNullOrEmpty(header) || !header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return header.Substring("Bearer ".Length).Trim();
        }

        private IToolBuilder CreateToolBuilder()
        {
            // Closes the builder over the runtime type, not T, so tools come from the concrete
            // derived controller.
            var builderType = typeof(HttpToolBuilder<>).MakeGenericType(GetType());
            return (IToolBuilder)Activator.CreateInstance(builderType);
        }

        private HttpTool[] BuildTools()
        {
            // Cast throws InvalidCastException if Build yields any item that is not an HttpTool.
            return CreateToolBuilder().Build().Cast<HttpTool>().ToArray();
        }

        private object[] BuildMcpTools()
        {
            // Reshapes each tool into MCP's name, description and inputSchema, reusing the
            // function's parameter schema unchanged.
            return BuildTools().Select(t => new
            {
                name = t.Function.Name,
                description = t.Function.Description,
                inputSchema = t.Function.Parameters,
            }).ToArray();
        }

        private async Task<JsonRpcResponse> CallToolAsync(JsonRpcRequest request)
        {
            // When params is absent its ValueKind is Undefined, so the name is null and the -32602
            // reply follows.
            var name = request.Params.ValueKind == JsonValueKind.Object && request.Params.TryGetProperty("name", out var nameProp)
                ? nameProp.GetString()
                : null;

            if (string.IsNullOrEmpty(name))
            {
                return JsonRpcResponse.Failure(request.Id, -32602, "Invalid params: 'name' is required");
            }

            // Build is called before GetMethod; an unknown name surfaces as KeyNotFoundException
            // and is reported as a tool error.
            var builder = CreateToolBuilder();
            builder.Build();

            MethodInfo method;
            try
            {
                method = builder.GetMethod(name);
            }
            catch (KeyNotFoundException)
            {
                return ToolError(request.Id, "Unknown tool: " + name);
            }

            var parameters = method.GetParameters();
            var args = Array.Empty<object>();

            // Only single-parameter methods get arguments; a parameterless method is invoked with
            // an empty array.
            if (parameters.Length == 1)
            {
                // Missing arguments deserialize from "{}", so the parameter type gets its default
                // member values.
                var argsJson = request.Params.ValueKind == JsonValueKind.Object
                    && request.Params.TryGetProperty("arguments", out var argsProp)
                        ? argsProp.GetRawText()
                        : "{}";

                try
                {
                    args = new[] { JsonSerializer.Deserialize(argsJson, parameters[0].ParameterType) };
                }
                catch (JsonException ex)
                {
                    return ToolError(request.Id, ex.Message);
                }
            }

            try
            {
                // Invoked on this controller instance, so the tool method sees the current
                // request's HttpContext.
                var invokeResult = method.Invoke(this, args);

                if (invokeResult is Task task)
                {
                    await task;
                    // Result is read by reflection from the declared return type; a plain Task has
                    // none, so the value is null and is sent as the text "null".
                    var resultProp = method.ReturnType.GetProperty("Result");
                    invokeResult = resultProp?.GetValue(task);
                }

                // Strings pass through unchanged; other values are JSON-serialized, e.g. an int 42
                // becomes "42".
                var text = invokeResult is string s ? s : JsonSerializer.Serialize(invokeResult);
                return JsonRpcResponse.Success(request.Id, new
                {
                    content = new[] { new { type = "text", text = text } },
                    isError = false,
                });
            }
            catch (Exception ex)
            {
                // Dispatch errors travel as a successful JSON-RPC response carrying isError:true
                // (the MCP convention).
                var message = ex is TargetInvocationException && ex.InnerException != null
                    ? ex.InnerException.Message
                    : ex.Message;
                // A synchronous throw arrives wrapped in TargetInvocationException, so its inner
                // message is used; an awaited faulted task rethrows the original exception
                // directly.
                return ToolError(request.Id, message);
            }
        }

        /// <summary>
        /// A failed tool call: a successful JSON-RPC envelope with <c>isError:true</c>,
        /// per the MCP convention.
        /// </summary>
        private static JsonRpcResponse ToolError(JsonElement? id, string message)
        {
            return JsonRpcResponse.Success(id, new
            {
                content = new[] { new { type = "text", text = message } },
                isError = true,
            });
        }

        public Guid SessionID
        {
            get
            {
                // Evaluated per access; Guid.Empty when the header is absent, the token is invalid
                // or expired, or the bearer is the MCP API key rather than a session token.
                var token = GetBearerToken();
                if (string.IsNullOrEmpty(token)) { return Guid.Empty; }

                return AuthTokenBuilder.TryValidateAuthToken(token, out var sid, out _) ? sid : Guid.Empty;
            }
        }
    }
}
