/*
 * Static path and file utilities that first rewrite separators to the host's kind through
 * NormalizePath, then call System.IO. Most methods catch every exception and turn failure into a
 * sentinel value (-1, false, DateTime.MinValue, or the input path) instead of throwing, and a few
 * also log through Logger. The path helpers safePathCombine, isSubPath and GetRelativePath work on
 * strings only and never touch the disk, while the delete, copy and destination helpers change
 * files and folders.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;

namespace JaldaTro
{
    public static class FileHelper
    {
        /// <summary>
        /// Returns the length in bytes, or -1 when the file is missing or unreadable, because
        /// FileInfo.Length throws for a missing file and the catch logs it.
        /// </summary>
        public static long GetFileSize(string path)
        {
            try
            {
                path = NormalizePath(path);
                FileInfo info = new FileInfo(path);
                return info.Length;
            }
            catch (Exception ex) { Logger.LogException(ex, "Exception occured while getting file size"); }
            return -1;
        }

        /// <summary>
        /// Resolves a relative path against the current directory; null or empty input, or a path
        /// GetFullPath rejects, comes back only separator-normalized.
        /// </summary>
        public static string safeGetFullPath(string path)
        {
            try
            {
                path = NormalizePath(path);
                if (!String.IsNullOrEmpty(path))
                    return Path.GetFullPath(path);
            }
            catch { };
            return path;
        }

        /// <summary>
        /// Returns true when the file is absent afterwards, including when it never existed; false
        /// only if the delete threw, as File.Delete does for a read-only or locked file.
        /// </summary>
        public static bool safeFileDelete(string path)
        {
            try
            {
                path = NormalizePath(path);
                if (File.Exists(path))
                    File.Delete(path);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Same contract as safeFileDelete; with recursive false a non-empty folder makes
        /// Directory.Delete throw, which yields false.
        /// </summary>
        public static bool safeDirectoryDelete(string path, bool recursive = false)
        {
            try
            {
                path = NormalizePath(path);
                if (Directory.Exists(path))
                    Directory.Delete(path, recursive);
                return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Joins path under root unless path is already rooted, in which case path alone is
        /// returned. An empty path gives root, an empty root gives path, and any exception also
        /// gives root.
        /// </summary>
        public static string safePathCombine(string root, string path)
        {
            try
            {
                path = NormalizePath(path);
                if (String.IsNullOrEmpty(path))
                    return root;
                if (String.IsNullOrEmpty(root))
                    return path;
                // On Windows a single leading backslash means the root of the current drive, so it
                // is stripped to keep the result under root: "\sub\f" with root "D:\data" becomes
                // "D:\data\sub\f". A leading double backslash is a UNC path and is left for the
                // rooted check below.
                if (Platform.isWindows && path.StartsWith("\\") && !path.StartsWith("\\\\"))
                    path = path.TrimStart(new char[] { '\\' });
                if (Path.IsPathRooted(path))
                    return path;
                return Path.Combine(root, path);
            }
            catch { }
            return root;
        }

        /// <summary>
        /// Case-insensitive test that folder equals root or lies under it, after turning
        /// backslashes into slashes and dropping trailing separators; null for either argument
        /// gives false.
        /// </summary>
        public static bool isSubPath(this string folder, string root)
        {
            if (folder == null || root == null)
                return false;
            folder = folder.Replace('\\', '/').TrimEnd(new char[] { '/', '\\' });
            root = root.Replace('\\', '/').TrimEnd(new char[] { '/', '\\' });
            // The appended slash makes the test folder-wise: "c:/a/b/" starts with "c:/a/", but
            // "c:/ab/" does not, and equal paths match.
            return ($"{folder.ToLower()}/").StartsWith($"{root.ToLower()}/");
        }

        /// <summary>
        /// Swaps the other slash kind for Path.DirectorySeparatorChar, so "a/b\c" becomes "a\b\c"
        /// on Windows and "a/b/c" on Unix-like systems; null and empty pass through unchanged.
        /// </summary>
        public static string NormalizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
                return path;
            if (Path.DirectorySeparatorChar == '\\')
                path = path.Replace("/", "\\");
            if (Path.DirectorySeparatorChar == '/')
                path = path.Replace("\\", "/");
            return path;
        }

        /// <summary>
        /// Gives toPath relative to the folder holding fromPath by walking fromPath's folders
        /// upward, adding "../" per step until one is a folder prefix of toPath's folder. Example:
        /// to "C:\a\b\f.txt" from "C:\a\c\g.txt", "C:\a\c" fails and adds "../", "C:\a" matches,
        /// and the rest "b\f.txt" is appended, giving "..\b\f.txt" after normalizing on Windows.
        /// </summary>
        public static string GetRelativePath(string toPath, string fromPath)
        {
            if (String.IsNullOrEmpty(toPath))
                return fromPath;
            if (String.IsNullOrEmpty(fromPath))
                return toPath;

            string toDir = Path.GetDirectoryName(toPath);
            string fromDir = Path.GetDirectoryName(fromPath);
            string relPath = "";
            // The prefix test is per folder, so "C:\ab" does not count as inside "C:\a".
            while (!String.IsNullOrEmpty(fromDir) && !(toDir + Path.DirectorySeparatorChar).ToLower().StartsWith(fromDir.TrimEnd('/', '\\').ToLower() + Path.DirectorySeparatorChar))
            {
                relPath += "../";
                fromDir = Path.GetDirectoryName(fromDir);
            }
            // Trimming keeps a root such as "C:\" from skipping one character too many in the
            // Substring below: trimmed to "C:", the cut starts at index 3, so "C:\x" yields "x".
            if (fromDir != null)
                fromDir = fromDir.TrimEnd(new char[] { '/', '\\' });
            relPath += String.IsNullOrEmpty(fromDir) ? toPath : toPath.Substring(fromDir.Length + 1);
            // Collapses doubled forward slashes, such as "..//x" to "../x", before separators are
            // normalized.
            relPath = relPath.Replace("//", "/");
            return FileHelper.NormalizePath(relPath);
        }

        /// <summary>
        /// Last write time in local time, or DateTime.MinValue when the file does not exist or
        /// cannot be read.
        /// </summary>
        public static DateTime GetModifiedTimestamp(string path)
        {
            try
            {
                path = NormalizePath(path);
                FileInfo info = new FileInfo(path);
                if (info.Exists)
                    return info.LastWriteTime;
            }
            catch { }
            return DateTime.MinValue;
        }

        /// <summary>
        /// True only when the drive holding an existing folder has strictly more free bytes than
        /// spaceRequired; a missing folder or any exception gives false.
        /// </summary>
        public static bool CheckFreeSpace(string path, long spaceRequired)
        {
            try
            {
                if (!Directory.Exists(path))
                    return false;
                path = NormalizePath(path);
                DriveInfo info = new DriveInfo(Util.getDriveFromPath(path));
                return info.AvailableFreeSpace > spaceRequired;
            }
            catch (Exception ex) { Logger.LogException(ex, "Exception occured while checking for free space"); }
            return false;
        }

        /// <summary>
        /// Prepares path as a copy target: creates its folder when asked and deletes a file already
        /// there unless deleteExisting is false. Any exception gives false, for example when
        /// Path.GetDirectoryName returns null for a root path and CreateDirectory rejects it.
        /// </summary>
        public static bool CheckFileDestination(string path, bool createFolder = true, bool deleteExisting = true)
        {
            try
            {
                path = NormalizePath(path);
                if (createFolder)
                    Directory.CreateDirectory(Path.GetDirectoryName(path));
                if (!File.Exists(path))
                    return true;
                // Attributes are reset before the delete because File.Delete throws on a read-only
                // file.
                if (deleteExisting)
                {
                    //set file as writable
                    File.SetAttributes(path, FileAttributes.Normal);
                    File.Delete(path);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// True for paths the Uri class reports as UNC or that begin with two slashes of either
        /// kind; a string Uri cannot parse, such as a relative path, gives false.
        /// </summary>
        public static bool isNetworkPath(string path)
        {
            try
            {
                Uri uri = new Uri(path);
                if (uri.IsUnc)
                    return true;
                return path.StartsWith("//") || path.StartsWith("\\\\");
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Returns 0 after copying, 1 when the copy is skipped, and -1 on any logged exception.
        /// With skipIfSame, the copy is skipped only when the target exists with the same length
        /// and the same UTC last-write time as the source.
        /// </summary>
        public static int CopyFile(string sourceFile, string destFile, bool skipIfSame = true)
        {
            try
            {
                Logger.Log("Copying " + sourceFile + " to " + destFile);
                Directory.CreateDirectory(Path.GetDirectoryName(destFile));
                FileInfo srcFile = new FileInfo(sourceFile);
                FileInfo dstFile = new FileInfo(destFile);
                if (!dstFile.Exists || dstFile.Length != srcFile.Length || srcFile.LastWriteTimeUtc != dstFile.LastWriteTimeUtc || !skipIfSame)
                {
                    File.Copy(sourceFile, destFile, true);
                    // Stamping the source's write time on the copy makes a later call with the
                    // same pair see a match and return 1.
                    File.SetLastWriteTimeUtc(destFile, srcFile.LastWriteTimeUtc);
                    return 0;
                }
                return 1; //status for skipping copying
            }
            catch(Exception ex) { Logger.LogException(ex, "Exception in CopyFile"); }
            return -1; //error status
        }
    }
}
