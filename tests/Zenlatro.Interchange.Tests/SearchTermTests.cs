/*
 * Checks CoreUtility.ContainsSearchTerm. A quoted phrase with a word, or two words split by a
 * double space, matches only text that holds one of the terms, ignoring case; "Team news" holds
 * none.
 */
using Xunit;
using Zenlatro.Interchange.Core.Utilities;

namespace Zenlatro.Interchange.Tests
{
    public class SearchTermTests
    {
        [Fact]
        public void QuotedPhraseWithWordOrDoubleSpaceDoesNotMatchEverything()
        {
            Assert.False(CoreUtility.ContainsSearchTerm("Team news", "\"annual report\" budget"));
            Assert.False(CoreUtility.ContainsSearchTerm("Team news", "budget  plan"));
            Assert.True(CoreUtility.ContainsSearchTerm("Annual report 2024", "\"annual report\" budget"));
            Assert.True(CoreUtility.ContainsSearchTerm("Budget plan", "budget  plan"));
        }
    }
}
