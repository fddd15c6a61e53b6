/*
 * Pins the exact JSON schema ResponseSchemaBuilder produces. Only members marked with Property
 * appear, each is listed as required, and additionalProperties is false. Building for
 * AiGeneratedOutput must throw NotSupportedException.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;
using Peach.Ai.Chat.Sdk.Attributes;
using Peach.Ai.Chat.Sdk.Tools;
using Xunit;

namespace Peach.Ai.Chat.Sdk.Tests
{
    public class ResponseSchemaBuilderTests
    {
        /// <summary>
        /// Mixes the cases the expected string checks: an enum with a description, arrays, a nested
        /// object, a nullable list, a date and an enum type.
        /// </summary>
        public class Reply
        {
            [Property(Description = "The mood.", Enums = new[] { "calm", "angry" })]
            [JsonPropertyName("mood")]
            public string Mood { get; set; }

            [Property]
            public Line[] Lines { get; set; }

            [Property(Description = "The author.")]
            public Line Author { get; set; }

            [Property]
            public List<int?> Counts { get; set; }

            [Property]
            public DateTime At { get; set; }

            [Property]
            public DayOfWeek Day { get; set; }

            /// <summary>
            /// Has no Property attribute, so it is absent from both properties and required.
            /// </summary>
            public string NotInSchema { get; set; }
        }

        public class Line
        {
            [Property]
            public int Number { get; set; }

            [Property]
            public Line[] Children { get; set; }
        }

        [Fact]
        public void BuildsSchemaFromPropertyAttributes()
        {
            var json = JsonSerializer.Serialize(ResponseSchemaBuilder.Build<Reply>());
            // Line's schema fragment, repeated wherever Line appears. Inside it, Children's items
            // stop at a bare object schema instead of expanding Line again.
            var line = "{\"Number\":{\"type\":\"number\"},\"Children\":{\"type\":\"array\",\"items\":{\"type\":\"object\"}}}," +
                "\"required\":[\"Number\",\"Children\"],\"additionalProperties\":false";

            // JsonPropertyName turns Mood into mood in both properties and required. List<int?>
            // items and DayOfWeek become number, and DateTime becomes string.
            Assert.Equal(
                "{\"type\":\"object\",\"properties\":{" +
                "\"mood\":{\"description\":\"The mood.\",\"type\":\"string\",\"enum\":[\"calm\",\"angry\"]}," +
                "\"Lines\":{\"type\":\"array\",\"items\":{\"type\":\"object\",\"properties\":" + line + "}}," +
                "\"Author\":{\"description\":\"The author.\",\"type\":\"object\",\"properties\":" + line + "}," +
                "\"Counts\":{\"type\":\"array\",\"items\":{\"type\":\"number\"}}," +
                "\"At\":{\"type\":\"string\"},\"Day\":{\"type\":\"number\"}}," +
                "\"required\":[\"mood\",\"Lines\",\"Author\",\"Counts\",\"At\",\"Day\"],\"additionalProperties\":false}",
                json);
        }

        [Fact]
        public void ClassWithoutPropertyAttributeThrows()
        {
            Assert.Throws<NotSupportedException>(() => ResponseSchemaBuilder.Build<AiGeneratedOutput>());
        }
    }
}
