/*
 * Checks the Json helper both ways. Parse maps JSON to long, double, string, bool, null, lists and
 * string-keyed dictionaries; Serialize writes them back; malformed text throws FormatException.
 */
using System;
using System.Collections.Generic;
using DraviDor;
using Xunit;

namespace DraviDorTests
{
    public class JsonTests
    {
        [Fact]
        public void ParseGivesLongsForIntegersAndDoublesOtherwise()
        {
            var list = (List<object>)Json.Parse("[1, 2.5, -3e2, \"x\\u0041\\n\\\"\", true, null, {}]");
            Assert.Equal(new object[] { 1L, 2.5, -300.0, "xA\n\"", true, null }, list.GetRange(0, 6));
            Assert.IsType<Dictionary<string, object>>(list[6]);
        }

        [Fact]
        public void SerializeWritesInvariantShortestNumbers()
        {
            var value = new Dictionary<string, object>
                { ["f"] = 0.04f, ["d"] = 0.1, ["i"] = 3, ["s"] = "a\"b", ["n"] = null, ["l"] = new List<object> { false } };
            string json = Json.Serialize(value);
            Assert.Equal("{\"f\":0.04,\"d\":0.1,\"i\":3,\"s\":\"a\\\"b\",\"n\":null,\"l\":[false]}", json);
            // Parsing and reserializing the output must reproduce it exactly, so the float 0.04
            // and the int 3 survive as they were written.
            Assert.Equal(json, Json.Serialize(Json.Parse(json)));
        }

        [Fact]
        public void ParseRejectsMalformedInput()
        {
            // A trailing comma, text after the value and an unterminated string each throw.
            Assert.Throws<FormatException>(() => Json.Parse("[1,]"));
            Assert.Throws<FormatException>(() => Json.Parse("{\"a\":1} x"));
            Assert.Throws<FormatException>(() => Json.Parse("\"open"));
        }
    }
}
