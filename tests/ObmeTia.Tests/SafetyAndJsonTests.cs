/*
 * Pins down, through xUnit facts and theories, how UriSafety accepts an origin and checks that a
 * URL stays on it, and how Json parses text and reads typed fields with fallbacks. The tests share
 * no state, so they may run in any order.
 */
using System;
using System.Collections.Generic;
using Xunit;

namespace ObmeTia.Tests
{
    public class SafetyAndJsonTests
    {
        [Fact]
        public void SelfTestPasses()
        {
            // The fact passes only when SelfTests.Run returns zero.
            Assert.Equal(0, SelfTests.Run());
        }

        [Theory]
        [InlineData("https://example.com/api")]
        [InlineData("https://example.com/?a=1")]
        [InlineData("https://example.com/#top")]
        [InlineData("example.com")]
        public void ParseOriginRefusesAnythingButABareHttpsRoot(string text)
        {
            // Each input carries a path, query or fragment, or has no scheme.
            Assert.Throws<ArgumentException>(() => UriSafety.ParseOrigin(text));
        }

        [Fact]
        public void ParseOriginKeepsPortAndDropsTrailingSlash()
        {
            var origin = UriSafety.ParseOrigin(" https://localhost:5443/ ");
            // Surrounding spaces are accepted, port 5443 is kept, and AbsoluteUri renders the root
            // path as one slash.
            Assert.Equal("https://localhost:5443/", origin.AbsoluteUri);
        }

        [Theory]
        [InlineData("https://example.com:8443/a")]
        [InlineData("http://example.com/a")]
        [InlineData("https://u:p@example.com/a")]
        [InlineData("/a#part")]
        public void SameOriginRefusesOtherPortSchemeUserInfoAndFragment(string url)
        {
            // Even the relative URL must be refused, here for its fragment.
            Assert.Throws<InvalidOperationException>(() => UriSafety.SameOrigin(new Uri("https://example.com"), url));
        }

        [Fact]
        public void SameOriginTakesAbsoluteUrlOfTheSameOriginWithExplicitDefaultPort()
        {
            // Port 443 is the https default, so Uri drops it and the URL matches the origin.
            Assert.Equal("https://example.com/files/1", UriSafety.SameOrigin(new Uri("https://example.com"), "https://example.com:443/files/1").AbsoluteUri);
        }

        [Fact]
        public void JsonParsesObjectsAndArraysAndReadsFieldsWithDefaults()
        {
            // The value 5000000000 exceeds the int range, so reading it checks that L returns a
            // long.
            var o = Json.Parse("{\"name\":\"a\",\"n\":5000000000,\"i\":7,\"ok\":true,\"none\":null,\"list\":[{\"x\":1},2],\"text\":\"yes\"}");
            var d = Json.D(o);
            Assert.NotNull(d);
            Assert.Equal("a", Json.S(d, "name", "?"));
            // S turns the number 7 into text, while null and a missing key both give the fallback.
            Assert.Equal("7", Json.S(d, "i", "?"));
            Assert.Equal("?", Json.S(d, "none", "?"));
            Assert.Equal("?", Json.S(d, "missing", "?"));
            Assert.Equal(5000000000L, Json.L(d, "n"));
            Assert.Equal(9L, Json.L(d, "none", 9));
            Assert.Equal(7, Json.I(d, "i"));
            Assert.Equal(3, Json.I(d, "missing", 3));
            Assert.True(Json.B(d, "ok"));
            // B gives false for a string, even one reading yes.
            Assert.False(Json.B(d, "text"));
            Assert.False(Json.B(d, "missing"));
            var list = Json.A(d, "list");
            Assert.Equal(2, list.Length);
            Assert.Equal(1, Json.I(list[0], "x"));
            Assert.Null(Json.D(list[1]));
            // A gives an empty array, not null, for a non-array field or a null dictionary.
            Assert.Empty(Json.A(d, "name"));
            Assert.Empty(Json.A(null, "list"));
        }

        [Fact]
        public void JsonReadsTheStringArrayThatTheTagEditStores()
        {
            var conversation = new Dictionary<string, object> { { "tags", new[] { "a", "b" } } };
            Assert.Equal(new object[] { "a", "b" }, Json.A(conversation, "tags"));
        }
    }
}
