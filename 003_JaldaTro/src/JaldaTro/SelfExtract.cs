/*
 * Unpacks a self-extracting package into the package cache under a random name with the .brivetor
 * extension. It then points the run at the extracted file. A non-sfx run and a failed extraction
 * both return Error, so OK means PackageFile now names the extracted file.
 */
using System.IO;
using JaldaTro;

namespace JaldaTro
{
    public static class SelfExtract
    {
        public static ResultCode Extract(RuntimeInfo info)
        {
            if (info.isSfx)
            {
                Directory.CreateDirectory(Constants.BRIVETORPackageCache);
                // Starts from a random file name and swaps its extension for .brivetor.
                string qikfile = Path.Combine(Constants.BRIVETORPackageCache, Path.ChangeExtension(Path.GetRandomFileName(),".brivetor"));
                Logger.Log("Extracting Sfx to: {0}", qikfile);
                if (Sfx.Extract(info.PackageFile, qikfile) == true)
                {
                    // The original path is kept before PackageFile is repointed to the extracted
                    // .brivetor file.
                    info.SourcePackageFile = info.PackageFile;
                    info.PackageFile = qikfile;
                    return ResultCode.OK;
                }
                else
                {
                    Logger.Log("Failed to extract Sfx package!");
                }
            }
            return ResultCode.Error;
        }
    }
}
