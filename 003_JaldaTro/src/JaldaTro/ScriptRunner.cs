/*
 * Runs the script rows of a package table in order through the shell. Each row has a Command and
 * may have CanFail, Timeout and Condition. BRIVETORAlias evaluates the condition and resolves the
 * command's variables using the package and folders from RuntimeInfo. The method returns false,
 * with a message, as soon as a script fails that is not allowed to fail; otherwise it returns
 * true.
 */
using System;
using System.Data;
using System.Threading;
using JaldaTro;

namespace JaldaTro
{
    public class ScriptRunner
    {
        static public bool RunScripts(SerializableTable scriptTable, RuntimeInfo runInfo, out string message, bool postInstall = false)
        {
            message = string.Empty;
            var package = runInfo.Package;

            // A null table runs nothing and reports success.
            if (scriptTable != null)
            {
                foreach (DataRow row in scriptTable.Rows)
                {
                    bool shouldExecute = true;

                    string command = getValue(row, "Command")?.Trim();
                    // An empty command ends the whole run with success, so no row after a blank
                    // one is executed.
                    if (String.IsNullOrEmpty(command))
                    {
                        Logger.Log("Empty row");
                        return true;
                    }
                    bool canFail = false;
                    // A missing or unparsable CanFail value leaves canFail false, so a script must
                    // succeed unless its row says otherwise.
                    Boolean.TryParse(getValue(row, "CanFail"), out canFail);

                    int timeout = -1;
                    // A missing column gives the default of -1. An empty or unparsable cell makes
                    // TryParse set timeout to 0, not -1.
                    Int32.TryParse(getValue(row, "Timeout", "-1"), out timeout);

                    string condition = getValue(row, "Condition");
                    if (!String.IsNullOrEmpty(condition))
                    {
                        // A row without a condition always runs.
                        shouldExecute = BRIVETORAlias.EvaluateCondition(condition);
                    }

                    Logger.Log("execute script is {0}", shouldExecute);
                    if (shouldExecute)
                    {
                        // The command's variables are resolved against the package, the resource
                        // and target folders and the GUI mode before it runs.
                        string cmdStr = BRIVETORAlias.ResolveVariables(command, package, runInfo.ResourceFolder, runInfo.TargetFolder, runInfo.GUIMode);
                        string outputStr = null;
                        int exitCode = -1;

                        Logger.Log("Executing script command: " + cmdStr);

                        // Drops the space-separated token that mentions userargs from the command.
                        // Only post-install runs pass runInfo.userArgs to the shell.
                        if (cmdStr.ToLower().Contains("userargs"))
                        {
                            // For example, "setup.exe /q %userargs%" becomes "setup.exe /q".
                            cmdStr = System.Text.RegularExpressions.Regex.Replace(cmdStr, @"\S*userargs\S*", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase).Trim();
                        }
                        bool result = false;
                        if (postInstall)
                        {
                            result = Shell.executeShellCommand(cmdStr, runInfo.userArgs, out outputStr, out exitCode, null, timeout);
                        }
                        else
                        {
                            result = Shell.executeShellCommand(cmdStr, null, out outputStr, out exitCode, null, timeout);
                        }
                        Logger.Log("Command execution " + (result == true ? "OK" : "FAILED") + string.Format(", exitcode = {0}, canFail={1}", exitCode, canFail));
                        // Success needs both a successful shell call and an exit code of 0 or 211.
                        // Anything else stops the run unless the row allows failure.
                        if (!(result == true && (exitCode == 0 || exitCode == 211)))
                        {
                            if (!canFail)
                            {
                                // The message shows the resolved command, with any userargs token
                                // already removed.
                                message += string.Format("Script failed with exitcode {0}: {1}", exitCode, cmdStr);
                                if (!string.IsNullOrEmpty(outputStr))
                                {
                                    message += "\nScript output: " + outputStr;
                                }
                                return false;
                            }
                        }
                        // A fixed two-second pause follows every executed script, including one
                        // whose failure CanFail allowed.
                        Thread.Sleep(2000);
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the cell as text. A missing column makes the indexer throw, and the swallowed
        /// exception leads to defaultValue. A DBNull cell gives an empty string rather than the
        /// default.
        /// </summary>
        static string getValue(DataRow row, string key, string defaultValue=null)
        {
            try
            {
                return row[key]?.ToString();
            }
            catch { };
            return defaultValue;
        }
    }
}
