/*
 * Maps hive and value-kind names to the RegHive and RegKind enums and offers registry operations
 * by hive, path and view, plus HKCU and HKLM shorthands that only fix the hive argument. The
 * operation methods return fixed results whatever their input: false from every create, write,
 * delete and exists call, null from readValue, empty collections from the list reads and
 * RegKind.Unknown from getValueKind. Callers therefore see no keys and no values.
 */
using System;
using System.Collections.Generic;

namespace JaldaTro
{
    public static class RegistryHelper
    {
        /// <summary>
        /// Case-insensitive; any name other than HKCR, HKLM or HKCU, such as "HKU", falls back to
        /// HKCU. A null name throws from ToUpper.
        /// </summary>
        public static RegHive ParseRegistryHive(string hive)
        {
            switch (hive.ToUpper())
            {
                case "HKCR":
                    return RegHive.HKCR;
                case "HKLM":
                    return RegHive.HKLM;
                case "HKCU":
                    return RegHive.HKCU;
                default:
                    return RegHive.HKCU;
            }
        }

        /// <summary>
        /// Tries the enum name first, then the REG_ names case-insensitively, so "reg_dword" gives
        /// DWord; unrecognized names become String. A null kind fails TryParse and then throws from
        /// ToUpper.
        /// </summary>
        public static RegKind ParseRegistryKind(string kind)
        {
            RegKind regKind;
            // Enum.TryParse without ignoreCase matches member names exactly, and it also accepts
            // numeric strings, which map to that underlying value even when no member has it.
            if (Enum.TryParse<RegKind>(kind, out regKind))
                return regKind;
            switch (kind.ToUpper())
            {
                case "REG_DWORD":
                    return RegKind.DWord;
                case "REG_QWORD":
                    return RegKind.QWord;
                case "REG_SZ":
                    return RegKind.String;
                case "REG_MULTI_SZ":
                    return RegKind.MultiString;
                case "REG_EXPAND_SZ":
                    return RegKind.ExpandString;
                case "REG_BINARY":
                    return RegKind.Binary;
                default:
                    return RegKind.String;
            }
        }

        /// <summary>
        /// Returns false for every input, and no key is created.
        /// </summary>
        public static bool createKey(RegHive hive, string path, RegView view = RegView.Registry64)
        {
            return false;
        }

        /// <summary>
        /// Returns an empty array for every input, so loops over subkeys in callers run zero times.
        /// </summary>
        public static string[] readKeys(RegHive hive, string path, RegView view = RegView.Registry64)
        {
            return new string[] { };
        }

        /// <summary>
        /// Returns RegKind.Unknown for every input.
        /// </summary>
        public static RegKind getValueKind(RegHive hive, string path, string key, RegView view = RegView.Registry64)
        {
            RegKind regKind = RegKind.Unknown;
            return regKind;
        }

        /// <summary>
        /// Returns null for every input, so callers that parse the result as an int or Version get
        /// a failed parse.
        /// </summary>
        public static string readValue(RegHive hive, string path, string key, bool expand = false, RegView view = RegView.Registry64)
        {
            return null;
        }

        /// <summary>
        /// Returns a new empty dictionary, never null.
        /// </summary>
        public static Dictionary<string, string> readValues(RegHive hive, string path, bool expand = false, RegView view = RegView.Registry64)
        {
            return new Dictionary<string, string>();
        }

        /// <summary>
        /// Returns an empty array for every input.
        /// </summary>
        public static string[] readValueNames(RegHive hive, string path, RegView view = RegView.Registry64)
        {
            return new string[] { };
        }

        /// <summary>
        /// Both writeValue overloads return false without writing, whether or not an explicit
        /// RegKind is given.
        /// </summary>
        public static bool writeValue(RegHive hive, string path, string key, object value, RegView view = RegView.Registry64)
        {
            return false;
        }

        public static bool writeValue(RegHive hive, string path, string key, object value, RegKind kind, RegView view = RegView.Registry64)
        {
            return false;
        }

        /// <summary>
        /// deleteValue, deleteSubKey and keyExists all return false for any input, so an existence
        /// check never succeeds.
        /// </summary>
        public static bool deleteValue(RegHive hive, string path, string value, RegView view = RegView.Registry64)
        {
            return false;
        }

        public static bool deleteSubKey(RegHive hive, string path, string key, bool recurse = false, RegView view = RegView.Registry64)
        {
            return false;
        }

        public static bool keyExists(RegHive hive, string path, RegView view = RegView.Registry64)
        {
            return false;
        }

        /// <summary>
        /// The HKCU wrappers pass their arguments through unchanged with RegHive.HKCU as the hive,
        /// and keep the Registry64 default view unless a view is given.
        /// </summary>
        public static bool HKCUkeyExists(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.keyExists(RegHive.HKCU, path, view);
        }

        public static bool HKCUcreateKey(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.createKey(RegHive.HKCU, path, view);
        }

        public static string HKCUreadValue(string path, string key, bool expand = false, RegView view = RegView.Registry64)
        {
            return RegistryHelper.readValue(RegHive.HKCU, path, key, expand, view);
        }

        public static bool HKCUwriteValue(string path, string key, object value, RegView view = RegView.Registry64)
        {
            return RegistryHelper.writeValue(RegHive.HKCU, path, key, value, view);
        }

        public static bool HKCUwriteValue(string path, string key, object value, RegKind kind, RegView view = RegView.Registry64)
        {
            return RegistryHelper.writeValue(RegHive.HKCU, path, key, value, kind, view);
        }

        public static bool HKCUdeleteValue(string path, string value, RegView view = RegView.Registry64)
        {
            return RegistryHelper.deleteValue(RegHive.HKCU, path, value, view);
        }

        public static bool HKCUdeleteSubKey(string path, string key, bool recurse = false, RegView view = RegView.Registry64)
        {
            return RegistryHelper.deleteSubKey(RegHive.HKCU, path, key, recurse, view);
        }

        public static string[] HKCUreadKeys(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.readKeys(RegHive.HKCU, path, view);
        }

        /// <summary>
        /// Same pass-through as the HKCU group, with RegHive.HKLM; Runtimes reads through these
        /// with RegView.Registry32 for the VC runtime keys and Registry64 elsewhere.
        /// </summary>
        public static bool HKLMkeyExists(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.keyExists(RegHive.HKLM, path, view);
        }

        public static bool HKLMcreateKey(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.createKey(RegHive.HKLM, path, view);
        }

        public static string HKLMreadValue(string path, string key, bool expand = false, RegView view = RegView.Registry64)
        {
            return RegistryHelper.readValue(RegHive.HKLM, path, key, expand, view);
        }

        public static bool HKLMwriteValue(string path, string key, object value, RegView view = RegView.Registry64)
        {
            return RegistryHelper.writeValue(RegHive.HKLM, path, key, value, view);
        }

        public static bool HKLMwriteValue(string path, string key, object value, RegKind kind, RegView view = RegView.Registry64)
        {
            return RegistryHelper.writeValue(RegHive.HKLM, path, key, value, kind, view);
        }

        public static bool HKLMdeleteValue(string path, string value, RegView view = RegView.Registry64)
        {
            return RegistryHelper.deleteValue(RegHive.HKLM, path, value, view);
        }

        public static bool HKLMdeleteSubKey(string path, string key, bool recurse = false, RegView view = RegView.Registry64)
        {
            return RegistryHelper.deleteSubKey(RegHive.HKLM, path, key, recurse, view);
        }

        public static string[] HKLMreadKeys(string path, RegView view = RegView.Registry64)
        {
            return RegistryHelper.readKeys(RegHive.HKLM, path, view);
        }
    }
}
