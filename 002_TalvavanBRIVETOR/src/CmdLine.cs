/*
 * Parses the process arguments into static state: a verb in Command, dash options in Options with
 * their optional values, and positional arguments in Args, plus counters that CheckSyntax uses to
 * validate argument counts. ParseArgs runs ExtractArgs and then CheckSyntax, and the second runs
 * only when the first succeeds. Nothing in this class resets the fields, so they accumulate if
 * ParseArgs is called more than once. Other code reads the results through hasOption, optionValue
 * and argValue.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text.RegularExpressions;

namespace Talvavan.BRIVETOR
{

    public class CmdLine
    {
        public static clVerbs Command = clVerbs.None;
        public static Dictionary<clOptions, string> Options = new Dictionary<clOptions, string>();
        public static List<String> Args = new List<String>();
        /// <summary>
        /// verbCount counts the verb plus every positional argument, including the verb chosen by
        /// CheckSyntax and the path added in self-extracting mode; argCount holds the raw argument
        /// count.
        /// </summary>
        static int verbCount = 0, argCount = 0;

        public static bool hasOption(clOptions option)
        {
            return Options.ContainsKey(option);
        }

        /// <summary>
        /// Returns null both for an absent option and for one given without a value, so hasOption
        /// is needed to tell them apart.
        /// </summary>
        public static string optionValue(clOptions option)
        {
            return hasOption(option) ? Options[option] : null;
        }

        public static string argValue(int index)
        {
            return ((index >= 0) && (index < Args.Count)) ? Args[index] : null;
        }

        static int optCount => Options.Count;

        /// <summary>
        /// Strips at most one leading "/" and then one leading "-", so "/h", "-h" and "/-h" all
        /// become "help". Unknown words pass through unchanged for Enum.TryParse to judge.
        /// </summary>
        static string Alias(string arg)
        {
            if( arg.StartsWith("/") )
            {
                arg = arg.Substring(1);
            }

            if (arg.StartsWith("-"))
            {
                arg = arg.Substring(1);
            }

            switch (arg.ToLower())
            {

                case "?":
                case "h":
                    return "help";
                case "ver":
                    return "version";
                case "up":
                case "update":
                    return "upgrade";
                case "svc":
                    return "service";
                case "logon":
                    return "login";
                case "logoff":
                    return "logout";
                case "l":
                    return "log";
                case "s":
                    return "silent";
                case "p":
                    return "passive";
                case "r":
                    return "reduced";
                case "i":
                    return "interactive";
                case "f":
                    return "force";
                case "n":
                    return "nocheck";
                case "v":
                    return "verbose";
                case "stdout":
                    return "console";
                case "get":
                    return "fetch";

                case "licence":
                    return "license";
                case "licences":
                    return "license";
                case "licenses":
                    return "license";

                case "list":
                    return "info";

                case "prepare":
                    return "sysprep";
            }
            return arg;
        }

        public static bool ParseArgs(String[] clArgs, bool isSfx)
        {
            // SFX always installs, make sure that the command is "install"
            if (isSfx)
            {
                CmdLine.Options.Add(clOptions.Sfx, null);
            }

            return ExtractArgs(clArgs, isSfx) && CheckSyntax(isSfx);
        }

        private static bool ExtractArgs(String[] clArgs, bool isSfx)
        {
            argCount = clArgs.Length;
            for (int i = 0; i < clArgs.Length; i++)
            {
                string arg = clArgs[i];
                // Group 1 holds a single leading dash and group 2 the rest: "-log" gives "-" and
                // "log", while "--log" gives "-" and "-log", which Alias then strips.
                MatchCollection Match = Regex.Matches(arg, @"^([-])?(.*|\?$)");

                if (Match.Count == 0)
                {
                    // no match
                    return false;
                }

                if (Match[0].Groups[1].Length > 0)
                {
                    clOptions opt = clOptions.None;
                    if ((!Enum.TryParse(CmdLine.Alias(Match[0].Groups[2].Value), true, out opt)) || (opt == clOptions.None))
                    {
                        // unknown option
                        return false;
                    }

                    string optionValue = null;
                    // These options take the next argument as their value and skip over it, e.g.
                    // "-log out.txt". A value-taking option given as the last argument fails the
                    // parse.
                    if ((opt == clOptions.Log) || (opt == clOptions.Version) || (opt == clOptions.Config) || (opt == clOptions.UserArgs))
                    {
                        if (clArgs.Length == (i + 1))
                        {
                            // no value supplied
                            return false;
                        }

                        optionValue = clArgs[i + 1];
                        i++;
                    }
                    if (opt == clOptions.Branch)
                    {
                        if (clArgs.Length == (i + 1))
                        {
                            // no value supplied
                            return false;
                        }

                        optionValue = clArgs[i + 1];
                        // Branch values are title-cased with fixed en-US rules, so "MAIN" and
                        // "main" both become "Main".
                        optionValue = (new CultureInfo("en-US", false)).TextInfo.ToTitleCase(optionValue.ToLower());
                        i++;
                    }

                    // Dictionary.Add throws on a repeated option rather than overwriting it.
                    CmdLine.Options.Add(opt, optionValue);
                }
                else
                {
                    // Every non-dash argument counts, the verb included, so "upgrade pkg" gives a
                    // verbCount of 2.
                    verbCount++;

                    if (Command == clVerbs.None)
                    {
                        if ((!Enum.TryParse(CmdLine.Alias(arg), true, out Command)) || (Command == clVerbs.None))
                        {
                            // unknown verb
                            return false;
                        }
                    }
                    else
                    {
                        if (Command == clVerbs.Start)
                        {
                            // For start, the raw process command line is searched so that the
                            // application's own arguments keep their original quoting. Example:
                            // for -wait start tool.exe "a b" c, group 2 is "a b" c. If nothing
                            // follows the application, the match fails and an empty string is
                            // stored. The loop then stops, so later arguments are never parsed as
                            // options.
                            Match match = Regex.Match(Environment.CommandLine, "([-/]wait\\s+|start\\s+)+\\s*\"?" + Regex.Escape(arg) + "\"?\\s+(.*)$");

                            Args.Add(arg);                      // the application target of the start command
                            Args.Add(match.Groups[2].Value);    // the remainder of the command line (all the arguments after our application)

                            break;
                        }

                        Args.Add(arg);
                    }
                }
            }

            if (isSfx)
            {
                // Trace with no arguments in SFX mode: verbCount goes from 0 to 1 here.
                // CheckSyntax then finds Sfx in Options, chooses Install and raises verbCount to
                // 2, which meets Install's minimum.
                Args.Insert(0, Assembly.GetEntryAssembly().Location);
                verbCount++;
            }

            return true;
        }

        private static bool CheckSyntax(bool isSfx)
        {
            // Without a verb, the options decide it in this order: no options at all or help gives
            // Help, then Version, then Sfx, then Service outside SFX mode. Any other option set
            // fails. The chosen verb is counted as if it had been typed.
            if (Command == clVerbs.None)
            {
                if ((optCount == 0) || CmdLine.hasOption(clOptions.Help))
                {
                    Command = clVerbs.Help;
                }
                else if (CmdLine.hasOption(clOptions.Version))
                {
                    Command = clVerbs.Version;
                }
                else if (CmdLine.hasOption(clOptions.Sfx))
                {
                    Command = clVerbs.Install;
                }
                else if (!isSfx && CmdLine.hasOption(clOptions.Service))
                {
                    Command = clVerbs.Service;
                }
                else
                {
                    return false;
                }

                verbCount++;
            }

            // verbCount includes the verb, so 1 means no further arguments. Upgrade needs exactly
            // one more, Info accepts zero or one, and Login and License accept up to two. Verbs
            // not listed here fail the check.
            switch (Command)
            {
                case clVerbs.Help:
                    return true;

                case clVerbs.Login:
                    return !isSfx && (verbCount >= 1) && (verbCount <= 3);

                case clVerbs.Sysprep:
                case clVerbs.Version:
                case clVerbs.Cleanup:
                case clVerbs.Service:
                case clVerbs.SvcInstall:
                case clVerbs.SvcUpgrade:
                case clVerbs.SvcUninstall:
                case clVerbs.SvcStart:
                case clVerbs.SvcStop:
                case clVerbs.SvcStatus:
                case clVerbs.CleanPackages:
                case clVerbs.Logout:
                    return !isSfx && (verbCount == 1);


                case clVerbs.Upgrade:
                case clVerbs.Repair:
                case clVerbs.Check:
                case clVerbs.Fetch:
                case clVerbs.GetPostInstallUpdates:
                case clVerbs.GetAddOns:
                case clVerbs.GetDependencies:
                case clVerbs.GetPreinstallChecks:
                    return verbCount == 2;

                case clVerbs.Info:
                case clVerbs.GetCustomEULA:
                case clVerbs.GetReleaseNotes:
                case clVerbs.GetTargetDirectory:
                case clVerbs.GetPackageProperties:
                case clVerbs.IsCustomPathRequired:
                    return (verbCount == 1) || (verbCount == 2);

                case clVerbs.Extract:
                    return (verbCount >= 2);

                case clVerbs.Start:
                    return (verbCount >= 2);

                case clVerbs.Install:
                case clVerbs.Uninstall:
                    return (verbCount >= 2);

                case clVerbs.License:
                    return (verbCount >= 1) && (verbCount <= 3);
            }

            return false;
        }
    }
}
