using System;
using System.IO;

namespace JaldaTro
{
    /// <summary>
    /// A self-extracting package is the program with a package appended, then a 64-byte SfxFooter at the
    /// very end of the file; its PayloadOffset and PayloadLength give where the package sits.
    /// </summary>
    public static class Sfx
    {
        internal const int FooterLen = 64;

        private static bool ReadFooter(FileStream fs, out SfxFooter footer)
        {
            footer = default(SfxFooter);
            if (fs.Length < FooterLen)
                return false;
            byte[] bytes = new byte[FooterLen];
            fs.Seek(-FooterLen, SeekOrigin.End);
            fs.ReadExactly(bytes);
            footer = Util.ByteArrayToStructure<SfxFooter>(bytes);
            return footer.isValid;
        }

        public static bool isSFX(string path)
        {
            try
            {
                using (var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                    return ReadFooter(fs, out _);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Copies the package held in sfxPath to targetFile. False when sfxPath is not a self-extracting package
        /// or the package could not be copied whole.
        /// </summary>
        public static bool Extract(string sfxPath, string targetFile)
        {
            try
            {
                SfxFooter footer;
                using (var fs = new FileStream(sfxPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    if (!ReadFooter(fs, out footer) || footer.PayloadOffset < 0 || footer.PayloadOffset + footer.PayloadLength > fs.Length - FooterLen)
                        return false;
                }
                using (var payload = new FileSubStream(sfxPath, footer.PayloadOffset, footer.PayloadLength))
                using (var output = File.Create(targetFile))
                {
                    payload.CopyTo(output);
                    return output.Length == footer.PayloadLength;
                }
            }
            catch (Exception ex)
            {
                Logger.Log(ex, "Unable to extract {0} to {1}", sfxPath, targetFile);
                return false;
            }
        }
    }
}
