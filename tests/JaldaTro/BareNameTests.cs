using System;
using System.Collections.Generic;
using System.IO;
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// A bare file name is saved in the current folder, and a relative shortcut name is placed in
    /// the common desktop folder, which on Linux is empty and so is the current folder too. Each
    /// test runs in a temporary current folder.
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

        [Fact]
        public void Shortcuts_RelativeName_IsPlacedOnCommonDesktop()
        {
            string desktop = OSEnvironment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory, X86RedirectMode.x64);

            Assert.True(Shortcuts.CreateURLShortcut("https://example.org/docs", "Docs"));
            Assert.Contains("URL=https://example.org/docs", File.ReadAllText(Path.Combine(desktop, "Docs.url")));

            // An earlier shortcut of the same name is removed first.
            File.WriteAllText(Path.Combine(desktop, "tool.lnk"), "earlier");
            Assert.True(Shortcuts.CreateShortcut("/opt/app/tool", null, "tool.lnk"));
            Assert.False(File.Exists(Path.Combine(desktop, "tool.lnk")));
        }
    }
}
