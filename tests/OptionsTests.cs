/*
 * Checks Options.Parse. Each known switch must land in its property, --test must turn on Offline,
 * and a repeated --memory-pid must accumulate values in order. An empty argument list must give
 * empty strings, the default API and online mode. Unknown switches, a switch missing its value,
 * and a non-numeric process id must all throw ArgumentException.
 */
using System;
using WarpSentinel.App;
using Xunit;

namespace WarpSentinel.Tests
{
    public class OptionsTests
    {
        [Fact]
        public void ParsesTheCommandLine()
        {
            Options o = Options.Parse(new[] { "--test", "--signatures", "c.json", "--report", "r.json", "--search", "vape",
                "--memory", "--memory-pid", "12", "--memory-pid", "40", "--api", "http://127.0.0.1:5000", "--code", "ABC234",
                "--user-profile", "C:\\Users\\Gracz", "--user-appdata", "A", "--user-localappdata", "L", "--user-sid", "S-1", "--user-name", "Gracz" });
            // No separate offline switch is passed, so --test alone sets Offline.
            Assert.True(o.Offline);
            Assert.True(o.Memory);
            Assert.Equal(new[] { 12, 40 }, o.MemoryPids);
            Assert.Equal("c.json|r.json|vape|http://127.0.0.1:5000|ABC234", string.Join("|", o.Signatures, o.Report, o.Search, o.Api, o.Code));
            Assert.Equal("C:\\Users\\Gracz|A|L|S-1|Gracz", string.Join("|", o.UserProfile, o.UserAppData, o.UserLocalAppData, o.UserSid, o.UserName));

            Options none = Options.Parse(new string[0]);
            // Unset string options are empty strings rather than null, so their concatenation is
            // "".
            Assert.Equal("", none.Code + none.Search + none.Signatures);
            Assert.Equal(Options.DefaultApi, none.Api);
            Assert.False(none.Offline);
        }

        /// <summary>
        /// One failure per row: an unknown switch, a value missing at the end of the list, and a
        /// non-integer process id.
        /// </summary>
        [Theory]
        [InlineData("--bogus", "x")]
        [InlineData("--code")]
        [InlineData("--memory-pid", "abc")]
        public void RefusesWhatItDoesNotKnow(params string[] args)
        {
            Assert.Throws<ArgumentException>(() => Options.Parse(args));
        }
    }
}
