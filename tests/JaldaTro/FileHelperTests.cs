/*
 * Checks that GetRelativePath compares whole folder names, so /a/bc counts as a sibling of /a/b
 * and not as a folder inside it.
 */
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    public class FileHelperTests
    {
        [Fact]
        public void RelativePathClimbsOutOfASiblingThatSharesTheFolderNamePrefix()
        {
            Assert.Equal("../bc/f.txt", FileHelper.GetRelativePath("/a/bc/f.txt", "/a/b/link"));
            Assert.Equal("c/f.txt", FileHelper.GetRelativePath("/a/b/c/f.txt", "/a/b/link"));
        }
    }
}
