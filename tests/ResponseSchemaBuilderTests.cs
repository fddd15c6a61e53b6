using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peach.Ai.Chat.Sdk.Attributes;
using Peach.Ai.Chat.Sdk.Tools;
using Xunit;

namespace Peach.Ai.Chat.Sdk.Tests
{
    public class ResponseSchemaBuilderTests
    {
        public class Reply
        {
            [Property(Description = "The mood.", Enums = new[] { "calm", "angry" })]
            [JsonPropertyName("mood")]
            public string Mood { get; set; }

            [Property]
            public Line[] Lines { get; set; }

            [Property(Description = "The author.")]
            public Line Author { get; set; }

            public string NotInSchema { get; set; }
        }

        public class Line
        {
            [Property]
            public int Number { get; set; }
        }

        [Fact]
        public void BuildsSchemaFromPropertyAttributes()
        {
            var json = JsonSerializer.Serialize(ResponseSchemaBuilder.Build<Reply>());

            Assert.Equal(
                "{\"type\":\"object\",\"properties\":{" +
                "\"mood\":{\"description\":\"The mood.\",\"type\":\"string\",\"enum\":[\"calm\",\"angry\"]}," +
                "\"Lines\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":{\"Number\":{\"type\":\"number\"}}}}," +
                "\"Author\":{\"description\":\"The author.\",\"type\":\"object\",\"properties\":{\"Number\":{\"type\":\"number\"}}}}," +
                "\"required\":[\"mood\",\"Lines\",\"Author\"],\"additionalProperties\":false}",
                json);
        }

        [Fact]
        public void ClassWithoutPropertyAttributeThrows()
        {
            Assert.Throws<NotSupportedException>(() => ResponseSchemaBuilder.Build<AiGeneratedOutput>());
        }
    }
}
