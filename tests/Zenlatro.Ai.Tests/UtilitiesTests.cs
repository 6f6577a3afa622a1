/*
 * Checks that GetFileType takes the extension from the URL's path, so a slash inside the query
 * string, as in a signature, does not change the result.
 */
using Xunit;
using Zenlatro.Ai.Embedding;

namespace Zenlatro.Ai.Tests;

public class UtilitiesTests
{
    [Fact]
    public void FileTypeIgnoresSlashesInTheQueryString()
    {
        Assert.Equal("pdf", Utilities.GetFileType("https://devstoreaccount1.blob.core.windows.net/t1/s1/e1/a.pdf?sig=ab/cd"));
    }
}
