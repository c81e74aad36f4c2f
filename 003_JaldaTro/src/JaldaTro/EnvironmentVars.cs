/*
 * Keeps environment variables for the machine or the current user across sessions. Every change
 * goes through Read and Write, which pick the store by platform: on Windows a registry value under
 * HKLM or HKCU, on other platforms the marked block of a shell profile file, which is parsed and
 * rewritten whole on each change. The PATH helpers read PATH as a list split on the platform
 * separator, add or drop one folder, and write the joined list back. A variable is removed only
 * when its current value matches the one given.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace JaldaTro
{
    /// <summary>
    /// Environment variables of the machine (system) or the current user, kept for later sessions.
    /// Windows keeps them in the registry. Linux keeps them as export lines in a block that login
    /// shells read: MachineFile for the machine, UserFile for the user. There, PATH holds only the
    /// added folders, which are appended to the inherited PATH.
    /// </summary>
    public static class EnvironmentVars
    {
        static string WinMachineKey = @"SYSTEM\CurrentControlSet\Control\Session Manager\Environment";
        static string WinUserKey = "Environment";

        public static string MachineFile = "/etc/profile.d/obviro.sh";
        public static string UserFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".profile");

        /// <summary>
        /// Markers must match a whole line exactly. The lines between them belong to this class and
        /// are regenerated on every write. Lines outside them are kept.
        /// </summary>
        static string BlockStart = "# >>> obviro environment >>>";
        static string BlockEnd = "# <<< obviro environment <<<";
        /// <summary>
        /// Only lines of the form export NAME="value" are read back. Any other line inside the
        /// block is skipped on read and lost on the next write.
        /// </summary>
        static Regex exportLine = new Regex("^export ([A-Za-z_][A-Za-z0-9_]*)=\"(.*)\"$");

        static char PathSeparator { get { return Platform.isWindows ? ';' : ':'; } }
        static StringComparison PathComparison { get { return Platform.isWindows ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal; } }

        /// <summary>
        /// Trims blanks from both and the quotes around the value.
        /// </summary>
        public static void CleanInput(ref string name, ref string value)
        {
            name = name?.Trim();
            value = value?.Trim();
            // The Length check keeps a lone quote character from being cut to Substring(1, -1).
            // For example, "C:\x" in quotes becomes C:\x.
            if (value != null && value.Length > 1 && value.StartsWith("\"") && value.EndsWith("\""))
                value = value.Substring(1, value.Length - 2);
        }

        public static bool AddEnvironmentVariable(string name, string value, bool system, bool notify = true)
        {
            Logger.Log("Setting {0} environment variable {1}={2}", system ? "machine" : "user", name, value);
            return Write(system, name, value, notify);
        }

        /// <summary>
        /// Removes the variable when it still holds the given value.
        /// </summary>
        public static bool RemoveEnvironmentVariable(string name, string value, bool system)
        {
            string current = Read(system, name);
            // Removal needs an exact, case-sensitive match. An unset variable or any other value
            // leaves the store untouched and returns false.
            if (current == null || current != value)
            {
                Logger.Log("Environment variable {0} not removed: it does not hold {1}", name, value);
                return false;
            }
            return Write(system, name, null, true);
        }

        public static bool AddToPath(string folder, bool system)
        {
            List<string> path = ReadPath(system);
            // A folder already present counts as success and nothing is written. For example,
            // C:\Tools\ matches C:\Tools because trailing separators are ignored.
            if (path.Any(p => SameFolder(p, folder)))
                return true;
            Logger.Log("Adding {0} to the {1} PATH", folder, system ? "machine" : "user");
            path.Add(folder);
            return Write(system, "PATH", string.Join(PathSeparator.ToString(), path), true);
        }

        public static bool RemoveFromPath(string folder, bool system, bool notify = true)
        {
            List<string> path = ReadPath(system);
            // RemoveAll drops every duplicate entry. Finding none counts as success.
            if (path.RemoveAll(p => SameFolder(p, folder)) == 0)
                return true;
            Logger.Log("Removing {0} from the {1} PATH", folder, system ? "machine" : "user");
            // An emptied list deletes PATH rather than storing an empty string.
            return Write(system, "PATH", path.Count > 0 ? string.Join(PathSeparator.ToString(), path) : null, notify);
        }

        static bool SameFolder(string a, string b)
        {
            // Only trailing separators are trimmed, and both kinds on every platform. A null b
            // never matches.
            return string.Equals(a.TrimEnd('\\', '/'), b?.TrimEnd('\\', '/'), PathComparison);
        }

        static List<string> ReadPath(bool system)
        {
            // An unset PATH gives an empty list. Empty segments, as in a;;b, are dropped. Outside
            // Windows this list holds only the added folders, because ReadBlock strips the prefix.
            return (Read(system, "PATH") ?? "").Split(new[] { PathSeparator }, StringSplitOptions.RemoveEmptyEntries).ToList();
        }

        static string Read(bool system, string name)
        {
            if (Platform.isWindows)
                return RegistryHelper.readValue(system ? RegHive.HKLM : RegHive.HKCU, system ? WinMachineKey : WinUserKey, name);
            string value;
            // The file is parsed again on each read. Nothing is cached.
            return ReadBlock(system ? MachineFile : UserFile).TryGetValue(name, out value) ? value : null;
        }

        // A null value removes the variable.
        static bool Write(bool system, string name, string value, bool notify)
        {
            try
            {
                if (Platform.isWindows)
                {
                    RegHive hive = system ? RegHive.HKLM : RegHive.HKCU;
                    string key = system ? WinMachineKey : WinUserKey;
                    // ExpandString lets %NAME% references in the value expand when it is read.
                    bool done = value == null ? RegistryHelper.deleteValue(hive, key, name)
                                              : RegistryHelper.writeValue(hive, key, name, value, RegKind.ExpandString);
                    // Windows is notified only after a successful write. The file branch ignores
                    // notify.
                    if (done && notify)
                        OSSpecific.EnvironmentChangeNotify();
                    return done;
                }

                string file = system ? MachineFile : UserFile;
                // Read-modify-write of the whole block, so the other variables in it are kept.
                var vars = ReadBlock(file);
                if (value == null)
                    vars.Remove(name);
                else
                    vars[name] = value;
                WriteBlock(file, vars);
                return true;
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Cannot write environment variable {0}", name);
                return false;
            }
        }

        static Dictionary<string, string> ReadBlock(string file)
        {
            var vars = new Dictionary<string, string>();
            if (!File.Exists(file))
                return vars;
            bool inBlock = false;
            foreach (string line in File.ReadAllLines(file))
            {
                // A start marker enters the block and an end marker leaves it. Without an end
                // marker, the rest of the file counts as block.
                if (line == BlockStart || line == BlockEnd)
                    inBlock = line == BlockStart;
                else if (inBlock)
                {
                    Match m = exportLine.Match(line);
                    if (!m.Success)
                        continue;
                    // Undoes WriteBlock's escaping: a backslash before \, ", $ or ` is dropped, so
                    // x\"y reads as x"y.
                    string value = Regex.Replace(m.Groups[2].Value, "\\\\([\\\\\"$`])", "$1");
                    if (m.Groups[1].Value == "PATH")
                        value = value.Substring(Math.Min(value.Length, "$PATH:".Length));
                    // A repeated name keeps its last value.
                    vars[m.Groups[1].Value] = value;
                }
            }
            return vars;
        }

        // The block replaces the old one in the file; the rest of the file stays. A file left empty
        // is deleted.
        static void WriteBlock(string file, Dictionary<string, string> vars)
        {
            var lines = new List<string>();
            bool inBlock = false;
            if (File.Exists(file))
            {
                // Old block lines and markers are dropped, so the new block goes at the end of the
                // file.
                foreach (string line in File.ReadAllLines(file))
                {
                    if (line == BlockStart || line == BlockEnd)
                        inBlock = line == BlockStart;
                    else if (!inBlock)
                        lines.Add(line);
                }
            }
            if (vars.Count > 0)
            {
                lines.Add(BlockStart);
                // The false key sorts before true, so PATH is written last.
                foreach (var v in vars.OrderBy(v => v.Key == "PATH"))
                {
                    // Escapes \, ", $ and ` so the shell takes the value literally inside double
                    // quotes. For example, a"b becomes a\"b.
                    string value = Regex.Replace(v.Value, "([\\\\\"$`])", "\\$1");
                    // PATH gets the $PATH: prefix, so the added folders follow the inherited PATH.
                    lines.Add(string.Format("export {0}=\"{1}{2}\"", v.Key, v.Key == "PATH" ? "$PATH:" : "", value));
                }
                lines.Add(BlockEnd);
            }

            // All is true for no lines too, so a file holding only blank lines, or nothing, is
            // deleted.
            if (lines.All(string.IsNullOrWhiteSpace))
            {
                File.Delete(file);
                return;
            }
            // Creates the parent folder when it is missing, such as profile.d for the machine
            // file.
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            File.WriteAllLines(file, lines);
        }
    }
}
