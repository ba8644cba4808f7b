using WarpSentinel.Core;
using Xunit;

namespace WarpSentinel.Tests
{
    public class CheckCodeTests
    {
        [Fact]
        public void PasteTakesCodeFromSentenceOrValidBeginning()
        {
            // Case and separators are dropped: ab3-k7q gives AB3K7Q.
            Assert.Equal("AB3K7Q", CheckCode.Extract("Twój kod: ab3-k7q, wpisz go"));
            Assert.Equal("AB3K7Q", CheckCode.Extract(" ab 3k-7q\n"));
            // a partial paste: no code, the window types in the valid beginning
            Assert.Null(CheckCode.Extract("ab3-k"));
            Assert.Equal("AB3K", CheckCode.Normalize("ab3-k"));
            Assert.Null(CheckCode.Extract("kod: ab3"));
        }

        [Fact]
        public void ConfusableCharactersAreRefused()
        {
            // Digit zero is refused, as are 1 and i.
            Assert.False(CheckCode.IsValid("AB0K7Q"));
            Assert.Null(CheckCode.Extract("kod: abok7q"));
            Assert.False(CheckCode.IsChar('1'));
            Assert.False(CheckCode.IsChar('i'));
            Assert.True(CheckCode.IsChar('z'));
        }

        [Fact]
        public void AmongCandidatesOneWithDigitWins()
        {
            Assert.Equal("AB3K7Q", CheckCode.Extract("sprawa ab3k7q"));
            // A single six-letter candidate is accepted. Two candidates with no digit are
            // ambiguous and give null.
            Assert.Equal("SPRAWA", CheckCode.Extract("sprawa, hej"));
            Assert.Null(CheckCode.Extract("sprawa wykres"));
        }
    }
}
