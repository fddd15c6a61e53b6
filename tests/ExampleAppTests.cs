/*
 * Runs the example app in memory with an MCP API key set in configuration. It then drives the app
 * over HTTP: discovery, the tools listing, JSON-RPC at /Shop/mcp with its authentication and error
 * codes, and the three callbacks. Default bearer tokens are session tokens for Session, so
 * callbacks can be checked to echo that id.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc.Testing;
using Xunit;

namespace Peach.Ai.Chat.Sdk.Tests
{
    /// <summary>
    /// The SDK as the example host app starts it, in-process.
    /// </summary>
    public class ExampleAppTests : IClassFixture<WebApplicationFactory<Program>>
    {
        private static readonly Guid Session = Guid.NewGuid();
        /// <summary>
        /// Built once for all tests. It is signed with the same private key as in
        /// AuthTokenBuilderTests, so the app accepts it.
        /// </summary>
        private static readonly string SessionToken =
            AuthTokenBuilder.BuildAuthToken(Session, Guid.NewGuid(), null, AuthTokenBuilderTests.ServiceKeyPem);

        private readonly WebApplicationFactory<Program> _factory;

        public ExampleAppTests(WebApplicationFactory<Program> factory)
        {
            // WithWebHostBuilder returns a new factory, and storing that one is what makes clients
            // created later see the test-api-key setting.
            _factory = factory.WithWebHostBuilder(b => b.UseSetting(PeachAiCaillBackController.McpApiKeySetting, "test-api-key"));
        }

        private async Task<(HttpResponseMessage Response, JsonElement Body)> Post(string url, string json, string bearer = null)
        {
            var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
            if (bearer != null) { request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer); }
            var response = await _factory.CreateClient().SendAsync(request);
            var text = await response.Content.ReadAsStringAsync();
            var isJson = response.Content.Headers.ContentType?.MediaType == "application/json";
            // Non-JSON bodies, such as a callback's plain string, are wrapped as a JSON string
            // element so that callers can read Body the same way.
            return (response, isJson ? JsonDocument.Parse(text).RootElement : JsonSerializer.SerializeToElement(text));
        }

        private async Task<JsonElement> Mcp(string json, string bearer = null)
        {
            // Uses the session token unless another bearer is given, and requires 200. The error
            // tests read their JSON-RPC error codes from bodies of such 200 responses.
            var (response, body) = await Post("/Shop/mcp", json, bearer ?? SessionToken);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            return body;
        }

        private async Task<JsonElement> Get(string url)
        {
            return JsonDocument.Parse(await _factory.CreateClient().GetStringAsync(url)).RootElement;
        }

        [Fact]
        public async Task DiscoveryListsTheRegisteredControllerWithWorkingUrls()
        {
            var entry = Assert.Single((await Get("/peach/ai/available")).EnumerateArray());
            Assert.Equal("Shop", entry.GetProperty("name").GetString());

            Assert.Equal(2, (await Get(entry.GetProperty("api").GetString())).GetArrayLength());
            var (response, body) = await Post(entry.GetProperty("mcp").GetString(), "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}", SessionToken);
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("2024-11-05", body.GetProperty("result").GetProperty("protocolVersion").GetString());
        }

        [Fact]
        public async Task ToolsListsTheHostsOwnMethodsWithSchemas()
        {
            var tools = (await Get("/Shop/tools")).EnumerateArray().Select(t => t.GetProperty("function")).ToArray();

            // Only the two declared methods appear; the overridden callbacks are filtered out as
            // overrides.
            Assert.Equal(new[] { "OpeningHours", "Price" }, tools.Select(t => t.GetProperty("name").GetString()));
            Assert.Equal("Tells when the shop is open.", tools[0].GetProperty("description").GetString());
            // OpeningHours takes no parameter, so it gets the empty object schema.
            Assert.Equal("{\"type\":\"object\",\"properties\":{}}", tools[0].GetProperty("parameters").GetRawText());
            var fruit = tools[1].GetProperty("parameters").GetProperty("properties").GetProperty("Fruit");
            Assert.Equal("[\"apple\",\"pear\"]", fruit.GetProperty("enum").GetRawText());
        }

        [Fact]
        public async Task McpRejectsMissingOrWrongBearer()
        {
            // Both a missing header and a key that is neither the configured key nor a valid token
            // must get 401, a Bearer challenge, and code -32001 in the body.
            foreach (var bearer in new[] { null, "wrong-key" })
            {
                var (response, body) = await Post("/Shop/mcp", "{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"initialize\"}", bearer);
                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
                Assert.Equal("Bearer realm=\"mcp\"", response.Headers.WwwAuthenticate.ToString());
                Assert.Equal(-32001, body.GetProperty("error").GetProperty("code").GetInt32());
            }
        }

        [Fact]
        public async Task McpApiKeyFromConfigurationPassesInitialize()
        {
            // The configured API key works as a bearer in place of a session token, and the reply
            // echoes request id 7.
            var body = await Mcp("{\"jsonrpc\":\"2.0\",\"id\":7,\"method\":\"initialize\"}", "test-api-key");

            Assert.Equal(7, body.GetProperty("id").GetInt32());
            Assert.Equal("Shop", body.GetProperty("result").GetProperty("serverInfo").GetProperty("name").GetString());
            Assert.False(body.TryGetProperty("error", out _));
        }

        [Fact]
        public async Task McpSessionTokenListsAndCallsTools()
        {
            var list = await Mcp("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/list\"}");
            var price = list.GetProperty("result").GetProperty("tools")[1];
            Assert.Equal("Price", price.GetProperty("name").GetString());
            Assert.Equal("object", price.GetProperty("inputSchema").GetProperty("type").GetString());

            var call = (await Mcp("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{\"name\":\"Price\",\"arguments\":{\"Fruit\":\"apple\",\"Quantity\":4}}}"))
                .GetProperty("result");
            Assert.False(call.GetProperty("isError").GetBoolean());
            // Traces Price: apples cost 3 each, so 4 give 12 coins, and the text arrives as the
            // first content item.
            Assert.Equal("4 apple: 12 coins", call.GetProperty("content")[0].GetProperty("text").GetString());
        }

        [Fact]
        public async Task McpErrorAnswers()
        {
            // A callback override is not a tool, so calling it yields a tool result flagged
            // isError rather than a JSON-RPC error.
            var unknownTool = await Mcp("{\"jsonrpc\":\"2.0\",\"id\":1,\"method\":\"tools/call\",\"params\":{\"name\":\"ReceiveAiMessage\"}}");
            Assert.True(unknownTool.GetProperty("result").GetProperty("isError").GetBoolean());

            // The expected codes are -32602 for tools/call without a name, -32601 for an unknown
            // method, and -32600 for a request with no method.
            Assert.Equal(-32602, (await Mcp("{\"jsonrpc\":\"2.0\",\"id\":2,\"method\":\"tools/call\",\"params\":{}}")).GetProperty("error").GetProperty("code").GetInt32());
            Assert.Equal(-32601, (await Mcp("{\"jsonrpc\":\"2.0\",\"id\":3,\"method\":\"nope\"}")).GetProperty("error").GetProperty("code").GetInt32());
            var invalid = await Mcp("{\"jsonrpc\":\"2.0\",\"id\":4}");
            Assert.Equal(-32600, invalid.GetProperty("error").GetProperty("code").GetInt32());
            // The request has no id, so the error reply carries an id member set to null.
            Assert.Equal(JsonValueKind.Null, invalid.GetProperty("id").ValueKind);

            // A notification has no id and gets 202 Accepted, so Post is called directly because
            // Mcp would demand 200.
            var (notification, _) = await Post("/Shop/mcp", "{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}", SessionToken);
            Assert.Equal(HttpStatusCode.Accepted, notification.StatusCode);
        }

        [Fact]
        public async Task CallbacksReachTheHostsOverrides()
        {
            var (_, message) = await Post("/Shop/message", "{\"text\":\"hello\"}", SessionToken);
            Assert.Equal(Session + ":hello", message.GetString());

            var (_, parameters) = await Post("/Shop/parameters", "{\"userReference\":\"u-42\"}", SessionToken);
            Assert.Equal("u-42", parameters.GetProperty("customer").GetString());
            Assert.Equal(Session.ToString(), parameters.GetProperty("session").GetString());

            // Sent without a bearer token. The close callback still returns true because
            // sessionData is non-empty.
            var (_, closed) = await Post("/Shop/close", "{\"sessionData\":\"done\"}");
            Assert.True(closed.GetBoolean());
        }
    }
}
