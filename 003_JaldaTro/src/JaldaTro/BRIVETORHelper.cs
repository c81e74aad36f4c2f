using System;
using System.Runtime.InteropServices;
using System.IO;

namespace JaldaTro
{
    /// <summary>
    /// Contains helper functions for BRIVETOR
    /// </summary>
    public class BRIVETORHelper
    {
        /// <summary>
        /// Check if the given path is a valid BRIVETOR File
        /// </summary>
        /// <param name="path">FileName to check</param>
        /// <returns>True or False</returns>
        public static bool isBRIVETORFile(string path)
        {
            // Any error while opening or reading the file, including a malformed path, is reported
            // as false rather than thrown.
            try
            {
                if (File.Exists(path))
                {
                    using (QCCReader reader = new QCCReader(path))
                    {
                        // The reader is disposed before the result leaves the using block.
                        return reader.isQCCValid;
                    }
                }
            }
            catch
            {
                //Eat any exceptions, return false
            }

            return false;
        }

        /// <summary>
        /// Checks if the given path is a BRIVETOR Self Extraction file
        /// </summary>
        /// <param name="path">Path to check</param>
        /// <returns>True or False</returns>
        public static bool isBRIVETORFileSfx(string path)
        {
            return Sfx.isSFX(path);
        }

        /// <summary>
        /// A Select components to validated based on release type
        /// </summary>
        /// <param name="package"> package to be validated</param>
        /// <param name="filePath"> FilePath to be validated</param>
        /// <param name="selectedBranch">selectedReleaseType to be validated</param>
        /// <returns>True or False</returns>
        public static bool CheckFileIntegrity(BRIVETORPackage package, string filePath, Constants.ReleaseBranch selectedBranch)
        {
            try
            {
                OSType targetOS = package.Properties.TargetOS;
                // The expected name is rebuilt from the package, with an .exe extension for
                // Windows targets. Only the file name parts are compared, so the folder the file
                // sits in does not matter.
                string expectedFileName = Path.GetFileName(getFilename(package, null, (targetOS == OSType.Windows)));
                string selectedFileName = Path.GetFileName(filePath);
                // Staging and Beta builds carry "-Staging" or "-Beta" in their name, and removing
                // it lets them match the plain name. Replace removes every occurrence, not only a
                // trailing one. The comparison below is case-sensitive.
                if (selectedBranch == Constants.ReleaseBranch.Staging || selectedBranch == Constants.ReleaseBranch.Beta)
                {
                    string selectedFilePostfix = "-" + selectedBranch.ToString();
                    selectedFileName = selectedFileName.Replace(selectedFilePostfix, "");
                }
                if (!selectedFileName.Equals(expectedFileName))
                    return false;
                // Windows targets must be self-extracting files; every other target is checked as
                // a plain package.
                if (targetOS == OSType.Windows)
                    return isBRIVETORFileSfx(filePath);

                return isBRIVETORFile(filePath);
            }
            catch (Exception ex)
            {
                // Any exception, such as a missing name setting, is logged and the file is treated
                // as failing the check.
                Logger.LogException(ex, "Exception occured during file integrity check");
            }

            return false;
        }

        /// <summary>
        /// Read the version of the embedded package from a given input path
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static string ReadVersionOfEmbeddedPackage(string path)
        {
            // The result is an empty string when the file is missing or invalid, when the read
            // fails, or when no package is decoded.
            string version = string.Empty;
            try
            {
                if (File.Exists(path))
                {
                    using (QCCReader reader = new QCCReader(path))
                    {
                        if (!reader.isQCCValid)
                            return version;

                        BRIVETORPackage package = reader.ReadObject<BRIVETORPackage>(-1);
                        if (package == null)
                            return version;

                        version = package.Properties.Version;
                    }
                }
            }
            catch
            { }

            return version;
        }

        /// <summary>
        /// Get the final filepath for the specified package
        /// Uses Package Name, Version, OS Target and CPU Architecture to generate a string
        /// </summary>
        /// <param name="package">BRIVETOR Package</param>
        /// <param name="outputPath">path to concat with</param>
        /// <param name="isSFX">True if sfx</param>
        /// <returns>constructed package path</returns>
        public static string getFilename(BRIVETORPackage package, string outputPath, bool isSFX = false)
        {
            string packageName;
            // Core components are named after the product, and all others after the component. The
            // match is exact and case-sensitive, and a null ComponentType throws.
            if (package.Properties.ComponentType.Equals("Core"))
            {
                // Get Product Name
                packageName = package.Settings["txtProductName"];
            }
            else
            {
                packageName = package.Settings["txtComponentName"];
            }
            string version = package.Properties.Version;
            string arch = package.Properties.TargetArch.ToString();
            string os = package.Properties.TargetOS.ToString();
            string filename = $"{packageName.Replace(' ', '_')}.{version}.{os}-{arch}.brivetor";

            //Check if the path is a folder
            if (outputPath != null)
            {
                // An existing folder gets the generated name appended. Any other outputPath is
                // taken as the whole file path, and the generated name is discarded.
                if (Directory.Exists(outputPath))
                    filename = Path.Combine(outputPath, filename);
                else
                    filename = outputPath;
            }

            //Check if the sfx file ext was added
            if (isSFX)
            {
                // ChangeExtension replaces the last extension, so "a.brivetor" becomes "a.exe". A
                // caller-supplied file path has its extension replaced too.
                filename = Path.ChangeExtension(filename, ".exe");
            }

            // Relative results are resolved against the current working directory.
            return Path.GetFullPath(filename);
        }
    }

    /// <summary>
    /// The explicit layout fixes the footer at exactly 64 bytes. The field offsets must match the
    /// bytes on disk, so none may move.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Pack = 1, Size = 64)]
    internal struct SfxFooter
    {
        [FieldOffset(0)]
        public ulong Magic;
        [FieldOffset(8)]
        public byte Version;
        [FieldOffset(9)]
        public byte reserved1;
        [FieldOffset(10)]
        public ushort reserved2;
        [FieldOffset(12)]
        public uint reserved3;
        [FieldOffset(16)]
        public Int64 PayloadLength;
        [FieldOffset(24)]
        public Int64 PayloadOffset;
        /// <summary>
        /// The padding fills bytes 32 to 63.
        /// </summary>
        [FieldOffset(32)]
        [MarshalAs(UnmanagedType.ByValArray, SizeConst = 32)]
        public Byte[] padding;

        public bool isValid
        {
            get
            {
                // Validity rests on the magic value alone. Version, payload length and payload
                // offset are not checked.
                return this.Magic == 0x21584653324B4951UL;
            }
        }
    }
}
