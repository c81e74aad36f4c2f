/*
 * Writes small packages with PackageWriter from a temporary source tree, then reads them back
 * through the BRIVETORHelper checks, PackageLoader and SelfExtract. Each test makes its own folder
 * with NewDir and deletes it at the end. The package cache that loading unpacks into is set aside
 * and given back in Dispose. The tests cover a round trip for each compression and encryption
 * choice, refusal of damaged files or files read with other parameters, and a self-extracting
 * file.
 */
using System;
using System.IO;
using JaldaTro;
using Xunit;

namespace Tests.JaldaTro
{
    /// <summary>
    /// Loading and self-extracting unpack into the package cache, which is set aside.
    /// </summary>
    public class QccTests : IDisposable
    {
        /// <summary>
        /// xUnit creates a new instance for each test, so this initializer runs before every test
        /// and each test gets the cache set aside afresh.
        /// </summary>
        readonly IDisposable cache = MachineState.SetAside(Constants.BRIVETORPackageCache);

        public void Dispose() => cache.Dispose();

        private static string NewDir()
        {
            // A random file name gives each call its own folder.
            string dir = Path.Combine(Path.GetTempPath(), "qcctest-" + Path.GetRandomFileName());
            Directory.CreateDirectory(Path.Combine(dir, "src", "sub"));
            File.WriteAllText(Path.Combine(dir, "src", "sub", "readme.txt"), "hello package");
            File.WriteAllText(Path.Combine(dir, "src", "zz.txt"), "last file");
            return dir;
        }

        private static string WritePackage(string dir, QCCParameters p)
        {
            var package = PackageWriter.NewPackage("QccTest", "2.1.0.0");
            // Files under src go into the Setup set as resources. The drop set destination sends
            // them to the resource folder, which the LoadPackage check below reads through
            // info.ResourceFolder.
            PackageWriter.AddFiles(package, "Setup", Path.Combine(dir, "src"), BRIVETORFileType.Resource).Settings["dropSetDestination"] = "[BRIVETOR Resources]";
            string file = Path.Combine(dir, "QccTest.brivetor");
            PackageWriter.Write(file, package, p);
            return file;
        }

        [Theory]
        [InlineData(CompressMethod.None, false)]
        [InlineData(CompressMethod.GZIP, false)]
        [InlineData(CompressMethod.GZIP, true)]
        public void PackageIsReadBackAndLoaded(CompressMethod compression, bool aes)
        {
            string dir = NewDir();
            // The two-argument constructor with true is the AES case; the one-argument constructor
            // is not.
            string file = WritePackage(dir, aes ? new QCCParameters(true, compression) : new QCCParameters(compression));

            Assert.True(BRIVETORHelper.isBRIVETORFile(file));
            Assert.Equal("2.1.0.0", BRIVETORHelper.ReadVersionOfEmbeddedPackage(file));
            // Extract writes the project XML and puts the Setup set in a folder of that name, so
            // readme.txt ends up at out/Setup/sub.
            Assert.Equal(ResultCode.OK, PackageLoader.Extract(file, Path.Combine(dir, "out")));
            Assert.True(File.Exists(Path.Combine(dir, "out", "QccTest.brivetorProj.xml")));
            Assert.Equal("hello package", File.ReadAllText(Path.Combine(dir, "out", "Setup", "sub", "readme.txt")));

            var info = new RuntimeInfo { PackageFile = file };
            Assert.Equal(ResultCode.OK, PackageLoader.LoadPackage(info));
            Assert.Equal("QccTest", info.Package.PackageName);
            Assert.Equal("hello package", File.ReadAllText(Path.Combine(info.ResourceFolder, "sub", "readme.txt")));
            info.BRIVETORReader.Dispose();
            Directory.Delete(dir, true);
        }

        [Theory]
        [InlineData("text")]
        [InlineData("truncated")]
        [InlineData("wrongkey")]
        public void BadPackageIsRefused(string kind)
        {
            string dir = NewDir();
            string file = Path.Combine(dir, "bad.brivetor");
            // There are three ways to make a bad file: plain text, a valid package with its end
            // cut off, and a package read back under parameters other than the ones it was written
            // with.
            if (kind == "text")
                File.WriteAllText(file, "this is not a package, only a text file that is long enough");
            else if (kind == "truncated")
            {
                byte[] bytes = File.ReadAllBytes(WritePackage(dir, new QCCParameters(CompressMethod.GZIP)));
                // The range bytes[..^5] keeps all but the final five bytes.
                File.WriteAllBytes(file, bytes[..^5]);
            }
            else
            {
                // A reader given only the AES flag still reads the version from this file, which
                // shows the file itself is intact. The checks that follow must refuse it anyway.
                var p = new QCCParameters(false, CompressMethod.GZIP);
                File.Copy(WritePackage(dir, p), file);
                using (var right = new QCCReader(file, new QCCParameters(p.AES)))
                    Assert.Equal("2.1.0.0", right.ReadObject<BRIVETORPackage>(-1).Properties.Version);
            }

            Assert.False(BRIVETORHelper.isBRIVETORFile(file));
            Assert.Equal(ResultCode.BadFile, PackageLoader.LoadPackage(new RuntimeInfo { PackageFile = file }));
            Directory.Delete(dir, true);
        }

        [Fact]
        public void SfxRoundTrip()
        {
            string dir = NewDir();
            string package = WritePackage(dir, new QCCParameters(true, CompressMethod.GZIP));
            string program = Path.Combine(dir, "program.bin"), sfx = Path.Combine(dir, "QccTest.exe");
            // A short byte array serves as the program file that WriteSfx joins with the package.
            File.WriteAllBytes(program, new byte[] { 0x7F, 0x45, 0x4C, 0x46, 1, 2, 3 });
            PackageWriter.WriteSfx(sfx, program, package);

            Assert.True(BRIVETORHelper.isBRIVETORFileSfx(sfx));
            Assert.False(BRIVETORHelper.isBRIVETORFileSfx(package));
            var info = new RuntimeInfo { isSfx = true, PackageFile = sfx };
            // Extract sets PackageFile to the package it pulls out and keeps the self-extracting
            // file in SourcePackageFile. The extracted bytes have to match the written package
            // exactly.
            Assert.Equal(ResultCode.OK, SelfExtract.Extract(info));
            Assert.Equal(sfx, info.SourcePackageFile);
            Assert.Equal(File.ReadAllBytes(package), File.ReadAllBytes(info.PackageFile));
            Directory.Delete(dir, true);
        }
    }
}
