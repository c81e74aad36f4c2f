using System;
using System.Collections.Generic;
using System.IO;
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// A bare file name is saved in the current folder. Each test runs in a temporary current
    /// folder.
    /// </summary>
    public class BareNameTests : IDisposable
    {
        readonly string root = Directory.CreateTempSubdirectory("barenametests-").FullName;
        readonly string previous = Directory.GetCurrentDirectory();

        public BareNameTests()
        {
            Directory.SetCurrentDirectory(root);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previous);
            Directory.Delete(root, true);
        }

        [Fact]
        public void XML_SaveObject_ToBareFileName_SavesInCurrentFolder()
        {
            Assert.True(XML.SaveObject("saved.xml", new List<string> { "kept" }));
            Assert.True(XML.LoadObject(Path.Combine(root, "saved.xml"), out List<string> loaded));
            Assert.Equal(new[] { "kept" }, loaded);
        }
    }
}
