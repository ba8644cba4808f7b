using System;
using System.Collections.Generic;
using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class JsonTests
    {
        [Fact]
        public void ParsesNestedText()
        {
            // Integers parse as long and numbers with a fraction or exponent as double.
            // 9007199254740993 is 2^53+1, which a double cannot hold, so it must stay long.
            object v = Json.Parse(" {\"a\": [1, -2.5e1, \"x\\u0105\\n\", true, null, {\"b\": {}}], \"c\": 9007199254740993} ");
            List<object> a = Json.Arr(v, "a");
            Assert.Equal(6, a.Count);
            Assert.Equal(1L, a[0]);
            Assert.Equal(-25.0, a[1]);
            Assert.Equal("xą\n", a[2]);
            Assert.Equal(true, a[3]);
            Assert.Null(a[4]);
            Assert.IsType<JsonObj>(Json.Field(a[5], "b"));
            Assert.Equal(9007199254740993L, Json.Long(v, "c"));
            // Typed getters return null on a wrong type or a null source, and Arr returns an empty
            // list for a missing key.
            Assert.Null(Json.Long(v, "a"));
            Assert.Null(Json.Str(null, "a"));
            Assert.Empty(Json.Arr(v, "none"));
        }

        [Fact]
        public void SerializesTheModelWithEscaping()
        {
            var rows = new List<JsonObj> { new JsonObj { { "n", 3 } } };
            var o = new JsonObj { { "s", "a\"b\\c\n\u0001ż" }, { "l", 5L }, { "d", 0.5 }, { "t", false }, { "x", null }, { "rows", rows } };
            string text = Json.Serialize(o);
            // Quote, backslash, newline and control characters are escaped, while ż is written
            // unescaped. Numbers and booleans are not quoted.
            Assert.Equal("{\"s\":\"a\\\"b\\\\c\\n\\u0001ż\",\"l\":5,\"d\":0.5,\"t\":false,\"x\":null,\"rows\":[{\"n\":3}]}", text);
            Assert.Equal("a\"b\\c\n\u0001ż", Json.Str(Json.Parse(text), "s"));
        }

        /// <summary>
        /// Trailing comma, unclosed string, trailing data, single quotes, a lone minus and a number
        /// overflowing double are all rejected.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData("{\"a\":1,}")]
        [InlineData("{\"a\":\"open}")]
        [InlineData("[1] 2")]
        [InlineData("{'a':1}")]
        [InlineData("-")]
        [InlineData("{\"x\":1e400}")]
        public void BadTextThrowsFormatException(string text)
        {
            Assert.Throws<FormatException>(() => Json.Parse(text));
        }
    }
}
