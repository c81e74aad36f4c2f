/*
 * Resolves a start request such as "$Tools\run -a b" to an executable inside an installed
 * component and runs it. The first argument is split into an optional product filter and an
 * application name, and the name gets an .exe suffix when it has no runnable extension. Installed
 * components are narrowed to those whose product or component name matches, case-insensitively.
 * The first one whose install folder holds the file is executed, and the return code the shell
 * call reports becomes the ResultCode.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using JaldaTro;
using System.Linq;

namespace Talvavan.BRIVETOR
{
    class ApplicationStarter
    {
public static JaldaTro.ResultCode Start(List<string> args, bool wait = false)
{
    if (args == null || args.Count == 0)
    {
        Program.PrintMessage("[BRIVETOR] Missing Start args", true);
        return JaldaTro.ResultCode.InvalidSyntax;
    }

    string appToStart = args[0];
    // Everything after the application name is rejoined with single spaces, e.g. ["run", "-a",
    // "b"] gives "-a b"; with one argument it stays null.
    string appArgs = (args.Count > 1) ? string.Join(' ', args.GetRange(1, (args.Count - 1))) : null;
    string product = null;

    // parse the application to start like [$product\]app.exe
    Match match = Regex.Match(appToStart, @"^(\$.+?[\\/])?(.+)$");
    // The lazy group stops at the first slash: "$Tools/sub\run" gives product "Tools" and
    // application "sub\run". Without a leading "$" the group is empty and the whole string is the
    // application.
    if (match.Success)
    {
        if (!string.IsNullOrEmpty(match.Groups[1].Value))
        {
            product = match.Groups[1].Value.Trim(new[] { '\\', '/', '$' });
        }
        appToStart = match.Groups[2].Value;
    }

    // add exe suffix
    if (!Regex.IsMatch(appToStart, @"\.(exe|com|bat|cmd)$", RegexOptions.IgnoreCase))
    {
        // Example: "run" becomes "run.exe", while "SETUP.CMD" is kept as it is because the check
        // ignores case.
        appToStart += ".exe";
    }

    // get the targeted products
    List<BRIVETORComponent> products = ComponentHelper.GetInstalledComponents();
    products = products?.Where(c =>
    {
        // take this product if its on target (either product or component name matches)
        return product == null || c.ProductName?.ToLower() == product.ToLower() || c.ComponentName?.ToLower() == product.ToLower();
    }).ToList();

    if ((products == null) || (products.Count == 0))
    {
        Program.PrintMessage((product == null) ? "[BRIVETOR] No BRIVETOR products are installed." : $"[BRIVETOR] Product '{product}' is not installed.", true);
        return JaldaTro.ResultCode.NotInstalled;
    }

    // Components are tried in list order and the first one containing the file wins; later matches
    // are never run.
    foreach (BRIVETORComponent installed in products)
    {
        string appFile = FileHelper.safePathCombine(installed.InstallLocation, appToStart);
        if (File.Exists(appFile))
        {
            int returnCode = 0;

            // try to start our application
            if (Shell.executeShellCommand(appFile, appArgs, out returnCode, wait) == false)
            {
                Program.PrintMessage("[BRIVETOR] Failed to run application!", true);
                return JaldaTro.ResultCode.ScriptRunError;
            }

            return (JaldaTro.ResultCode)returnCode;
        }
    }

    Program.PrintMessage("[BRIVETOR] ERROR: Cannot find specified application.", true);
    return JaldaTro.ResultCode.FileNotFound;
}

    }
}
