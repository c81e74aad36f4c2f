using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

namespace JaldaTro
{
    public static class Util
        {
        /// <summary>
        /// These describe the entry assembly, not this library.
        /// </summary>
        public static Version AppVersion { get { return Assembly.GetEntryAssembly().GetName().Version; } }
        public static String AppName { get { return Assembly.GetEntryAssembly().GetName().Name; } }
        public static String AppLocation { get { return Assembly.GetEntryAssembly().Location; } }

        /// <summary>Sorts the elements of a sequence in ascending order, comparing runs of digits by their numeric value.</summary>
        /// <returns>The elements of <paramref name="source">source</paramref> sorted by the padded key.</returns>
        /// <param name="source">A sequence of values to order.</param>
        /// <param name="selector">A function to extract a key from an element.</param>
        /// <typeparam name="TSource">The type of the elements of <paramref name="source">source</paramref>.</typeparam>
        /// <exception cref="T:System.ArgumentNullException"><paramref name="source">source</paramref> is null.</exception>
        public static IEnumerable<TSource> OrderByAlphaNumeric<TSource>(this IEnumerable<TSource> source, Func<TSource, String> selector)
        {
            // The longest digit run across all keys sets the pad width, so ordinary string
            // ordering then matches numeric order. For "v2" and "v10", max is 2 and the keys
            // become "v02" and "v10". With no digits or an empty source, Max gives null, so max is
            // 0 and padding does nothing.
            int max = source.SelectMany(i => Regex.Matches(selector(i), @"\d+").Cast<Match>().Select(m => (int?)m.Value.Length)).Max() ?? 0;
            // The source is enumerated twice and the selector runs twice per element. Padding is
            // applied only inside the sort key, so the returned elements are unchanged.
            return source.OrderBy(i => Regex.Replace(selector(i), @"\d+", m => m.Value.PadLeft(max, '0')));
        }
        public static T ByteArrayToStructure<T>(byte[] bytes) where T : struct
            {
                // The array is pinned so its address stays fixed while marshalling. bytes must
                // hold at least Marshal.SizeOf(T) bytes.
                GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
                T stuff = (T)Marshal.PtrToStructure(handle.AddrOfPinnedObject(),
                typeof(T));
                handle.Free();
                return stuff;
            }

            public static byte[] StructureToByteArray<T>(T data) where T : struct
            {
                 byte[] rawData = new byte[Marshal.SizeOf(typeof(T))];
                 GCHandle handle = GCHandle.Alloc(rawData, GCHandleType.Pinned);
                 // The buffer is freshly allocated, so there is no old content to release.
                 Marshal.StructureToPtr(data, handle.AddrOfPinnedObject(), false);
                 handle.Free();
                 return rawData;
            }
            public static string getEmbeddedResourceString(string resourcePath)
        {
            Stream resFilestream = null;
            // Manifest resource names use dots as separators, so "Res\a.txt" becomes "Res.a.txt".
            resourcePath = resourcePath.Replace('\\', '.').Replace('/', '.');
            try
            {
                // Try just the file path first
                Assembly asm = Assembly.GetEntryAssembly();
                resFilestream = asm.GetManifestResourceStream(resourcePath);
                if (resFilestream == null)
                {
                    // Try matching on end of the path
                    string match = asm.GetManifestResourceNames().Where(r => r.EndsWith(resourcePath)).FirstOrDefault();
                    if (match == null)
                        return null;
                    resFilestream = asm.GetManifestResourceStream(match);
                    if (resFilestream == null)
                        return null;
                }

                using (StreamReader sr = new StreamReader(resFilestream))
                {
                    return sr.ReadToEnd();
                }
            }
            catch
            { }
            finally
            {
                // Disposing the StreamReader closes the stream and makes CanRead false. This only
                // disposes a stream whose reader was never created.
                if (resFilestream != null && resFilestream.CanRead)
                {
                    resFilestream.Dispose();
                }
            }
            return null;
        }
        public static Byte[] getEmbeddedResourceBytes(string resourcePath)
        {
            try
            {
                Assembly asm = Assembly.GetEntryAssembly();
                // The name is prefixed with the entry assembly name, and separators are not
                // converted here. A missing resource ends in the catch and returns null.
                string resource = asm.GetName().Name + "." + resourcePath;
                using (var s = asm.GetManifestResourceStream(resource))
                {
                    using (var ms = new MemoryStream())
                    {
                        s.CopyTo(ms);
                        return ms.ToArray();
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        ///  Reverse a string.
        /// </summary>
        public static String Reverse(String s)
        {
            char[] charArray = s.ToCharArray();
            Array.Reverse(charArray);
            return new String(charArray);
        }

        public static String GetBRIVETORExeInstallationPath(string toolName, bool useFileVersion = false )
        {
            string theTool = toolName;
            List<string> searchDirs = new List<string>();
            DateTime creationTime = DateTime.MinValue;
            Version maxFileVersion = new Version();
            string[] compsToSearch = { Constants.QPMComponentID, Constants.BRIVETORPublisherComponentID, Constants.BRIVETORToolComponentID };
            foreach (var comp in compsToSearch)
                searchDirs.Add(ComponentHelper.GetComponentFolder(comp));
            searchDirs.Add(Path.GetDirectoryName(Path.GetFullPath(toolName)));
            searchDirs.Add(Path.GetDirectoryName(AppLocation));
            searchDirs.Add(OSEnvironment.GetFolderPath(Environment.SpecialFolder.System, X86RedirectMode.x64));
            searchDirs.Add(LocateInPATH(toolName));
            if ( AppLocation.ToLower().Contains(@"\debug\") )
                searchDirs.Add(Path.GetDirectoryName(AppLocation) + @"\..\..\..\bin\debug");
            if (AppLocation.ToLower().Contains(@"\release\"))
                searchDirs.Add(Path.GetDirectoryName(AppLocation) + @"\..\..\..\bin\release");
           
            foreach(var path in searchDirs)
            {
                // This skips null results (such as a failed PATH lookup), empty entries, and
                // folders starting with a backslash, a slash or a dot, so UNC and relative folders
                // are never searched.
                if (string.IsNullOrEmpty(path) || @"\/.".Contains(path[0]))
                    continue;
                var fname = Path.Combine(path, toolName);
                if (File.Exists(fname))
                {
                    var fi = new FileInfo(fname);
                    var vi = FileVersionInfo.GetVersionInfo(fname);
                    // Files without a file version are ignored even when they exist. The version is
                    // taken from its numeric parts, since the text may carry a suffix after them.
                    if (vi?.FileVersion != null)
                    {
                        var fv = new Version(vi.FileMajorPart, vi.FileMinorPart, vi.FileBuildPart, vi.FilePrivatePart).FullVersion();
                        // Both modes use a strict greater-than, so an equal candidate found in a
                        // later folder never replaces an earlier one. Each mode compares only its
                        // own criterion, but both fields are updated together.
                        if ( (useFileVersion && fv > maxFileVersion) || 
                             (!useFileVersion && (creationTime == DateTime.MinValue || fi.LastWriteTime > creationTime)) )
                        {
                            creationTime = fi.LastWriteTime;
                            theTool = Path.GetFullPath(fname);
                            maxFileVersion = fv;
                        }
                    }
                }
            }
            // creationTime is set whenever a match is recorded, in either mode, so it tells
            // whether anything was found. Otherwise theTool is still the toolName that was passed
            // in.
            if (creationTime > DateTime.MinValue)
                Logger.LogDebug($"{toolName} v{maxFileVersion} ({ creationTime.ToString("d") }) found at {theTool}");
            else
                Logger.LogError($"Could not find application '{theTool}'");
            return theTool;
        }

        public static String LocateInPATH(string fileName, bool skipLAN=false)
            {
                // A file found relative to the current directory returns the full file path. A
                // PATH hit returns only the directory.
                if (File.Exists(fileName))
                    return Path.GetFullPath(fileName);

                var values = Environment.GetEnvironmentVariable("PATH");
                foreach (var path in values.Split(';'))
                {
                    try
                    {
                        var path2 = path.Trim();
                        if ( skipLAN )
                        {
                            if (path2.StartsWith(@"\\") || path2.StartsWith(@"//"))
                                continue;
                        }
                        if (File.Exists(Path.Combine(path2, fileName)))
                            return path2;
                    }
                    catch (Exception ex)
                    {
                        Logger.LogException(ex, "Failed to process path: {0}", path);
                    }
                }
                return null;
            }

        public static string GetColumnValue(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
                return null;
            // A DBNull cell yields an empty string, not null.
            return row[columnName]?.ToString();
        }
        public static bool GetColumnValue(DataRow row, string columnName, bool defaultValue)
        {
            if (!row.Table.Columns.Contains(columnName))
                return defaultValue;
            // An empty, DBNull or unparsable cell yields defaultValue, as a missing column does.
            bool value;
            return bool.TryParse(row[columnName]?.ToString(), out value) ? value : defaultValue;
        }
        public static Version GetVersionColumnValue(DataRow row, string columnName)
        {
            if (!row.Table.Columns.Contains(columnName))
               return null;
            Version v = new Version();
            // A failed parse sets v to null, so an empty or invalid cell returns null, the same as
            // a missing column.
            Version.TryParse(Util.GetColumnValue(row, columnName), out v);
            return v;
        }

        /// <summary>
        /// Given a file path, determines if it has an acceptable 
        /// executable extension or, lacking an extension, a script
        /// shebang or a known executable header.
        /// If any errors occur it assumes false
        /// </summary>
        public static bool isExecutableBinary(string path)
        {
            string[] goodExts = { ".exe", ".com", ".bat", ".cmd", ".vbs", ".ps1", ".msi", ".sh", ".py", ".pl", ".elf", ".so", ".a", ".dll" };
            uint[] goodMagicNumber = {  0xCAFEBABE, 0xBEBAFECA, 0xFEEDFACE, 0xCEFAEDFE, 0xFEEDFACF, 0xCFFAEDFE, 0x464C457F, 0x7F454C46, 0x21796F4A, 0x4A6F7921 };
            ushort[] goodMagicNumberReverse = { 0x01DF, 0x01F7, 0x5A4D, 0x2123 };
            try
            {
                var ext = Path.GetExtension(path)?.ToLower();
                if (!string.IsNullOrEmpty(ext) && goodExts.Contains(ext))
                    return true;
                if (string.IsNullOrEmpty(ext))
                {
                    // An empty file gives a null first line, which throws and ends up returning
                    // false.
                    var sr = File.OpenText(path);
                    var s = sr.ReadLine();
                    sr.Close();

                    if (s.StartsWith("#!/usr/bin/env"))
                        return true;
                    using (var fs = File.OpenRead(path))
                    using (var br = new BinaryReader(fs))
                    {
                        var value = br.ReadUInt32();
                        // ReadUInt32 is little-endian, so the low 16 bits of value hold the first
                        // two bytes of the file. A file shorter than four bytes throws and ends up
                        // returning false.
                        return goodMagicNumber.Contains(value) || goodMagicNumberReverse.Contains((ushort)value);
                    }
                }
            }
            catch
            {
            }
            return false;
        }

        /// <summary>
        ///  Given a path ... will return a drive in which it will look valid ... Currently the issue is if we are searching under a subst path... then both real drive and subst drives will match
        ///  In this case we try to pick one which exactly matches the drive ... rather than the subst etc.
        ///  
        ///  This logic can prove wrong ... in case say the subst points to somewhere else
        /// </summary>
        public static string getDriveFromPath(string path)
        {
            string driveFound = "";
            try
            {
                foreach(DriveInfo driveInfo in DriveInfo.GetDrives())
                {
                    //Is the path from this drive
                    if( path.StartsWith(driveInfo.Name) && Path.GetPathRoot(path)!=driveInfo.Name )
                    {
                        Logger.LogInfo("Drive:{0} for Path:{1} driveSelected:{2}", driveInfo.Name, path, driveFound);
                        if ( !driveFound.StartsWith(driveInfo.Name))
                            driveFound = driveInfo.Name;
                    }
                }
            }
            catch {}
            // Falls back to the path's own root when no drive matched or enumeration failed.
            if (string.IsNullOrEmpty(driveFound))
                return Path.GetPathRoot(path);
            else 
                return driveFound;
        }
    }
}
