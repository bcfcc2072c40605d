/*
 * Tests MiniJson, the JSON reader and writer used for the settings protocol. The tests cover a
 * serialize-then-parse round trip of nested objects, lists, escaped strings, numbers, booleans and
 * null. They check that escapes and numbers are read in the written form, and that malformed text
 * throws FormatException.
 */
using System;
using System.Collections.Generic;
using MellaRix.Settings.App.Ipc;
using Xunit;

namespace MellaRix.Settings.Tests.App
{
    public class MiniJsonTests
    {
        [Fact]
        public void TheProtocolShapesSurviveARoundTrip()
        {
            // Integers are given as int and long here. After parsing they all come back as long:
            // the assertions expect 1L and 2049L. 5000000000, past the int range, keeps its value.
            var request = new Dictionary<string, object>
            {
                { "version", 1 },
                { "method", "settings.update" },
                { "payload", new Dictionary<string, object>
                    {
                        { "patch", new Dictionary<string, object> { { "voice", new Dictionary<string, object> { { "voiceShortcut", new Dictionary<string, object> { { "modifierFlags", 2049 }, { "keyCode", 32 } } } } } } },
                        { "items", new List<object> { new Dictionary<string, object> { { "content", "引号\" 反斜杠\\ 换行\n <&>" } } } },
                        { "amplitude", 0.25 },
                        { "version_code", 5000000000L },
                        { "enabled", false },
                        { "epoch", null },
                    }
                },
            };

            var parsed = (Dictionary<string, object>)MiniJson.Parse(MiniJson.Serialize(request));

            Assert.Equal(1L, parsed["version"]);
            var payload = (Dictionary<string, object>)parsed["payload"];
            var patch = (Dictionary<string, object>)payload["patch"];
            var shortcut = (Dictionary<string, object>)((Dictionary<string, object>)patch["voice"])["voiceShortcut"];
            Assert.Equal(2049L, shortcut["modifierFlags"]);
            var item = (Dictionary<string, object>)((List<object>)payload["items"])[0];
            // The string holds a quote, a backslash, a newline and angle and ampersand characters.
            // It must come back unchanged through the writer's escaping.
            Assert.Equal("引号\" 反斜杠\\ 换行\n <&>", item["content"]);
            Assert.Equal(0.25, payload["amplitude"]);
            Assert.Equal(5000000000L, payload["version_code"]);
            Assert.Equal(false, payload["enabled"]);
            Assert.Null(payload["epoch"]);
        }

        [Fact]
        public void EscapesAndNumbersAreReadAsTheServiceWritesThem()
        {
            var parsed = (Dictionary<string, object>)MiniJson.Parse("{ \"a\" : \"\\u003c\\u4f60\\/\", \"b\": -1.5e2, \"c\": [ ] }");

            Assert.Equal("<你/", parsed["a"]);
            Assert.Equal(-150.0, parsed["b"]);
            Assert.Empty((List<object>)parsed["c"]);
        }

        /// <summary>
        /// Each case breaks one rule and must fail: a trailing comma in an object, array items with
        /// no comma, a misspelled literal, an unterminated string, and a second value after the
        /// first.
        /// </summary>
        [Theory]
        [InlineData("{\"a\":1,}")]
        [InlineData("[1 2]")]
        [InlineData("{\"a\":tru}")]
        [InlineData("\"open")]
        [InlineData("{} {}")]
        public void MalformedTextIsRefused(string json)
        {
            Assert.Throws<FormatException>(() => MiniJson.Parse(json));
        }
    }
}
