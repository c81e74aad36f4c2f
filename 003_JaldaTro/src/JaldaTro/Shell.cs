/*
 * Starts external processes and, in the main overload, collects their combined output under a
 * timeout. The capturing overloads first pass the command line through splitCommandLine, which
 * uses FindExecutablePath to resolve the executable on disk or on PATH and routes script files
 * through cmd. They then call UpdateProcessEnvVar to reload this process's environment from the
 * machine and user settings, which the child inherits. RunElevated launches a program with
 * administrator rights, through the runas verb on Windows and through sudo elsewhere.
 */
using System;
using System.Diagnostics;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;

namespace JaldaTro
{
    public static class Shell
    {
        /// <summary>
        /// Default timeout for both capturing overloads, also used when a caller passes a timeout
        /// of zero or less.
        /// </summary>
        public const int SHELL_CMD_TIMEOUT = 1800000;        // 30 minutes

        public static bool executeShellCommand(string command, string arguments, out string output, int timeout = SHELL_CMD_TIMEOUT)
        {
            int exitcode;
            return executeShellCommand(command, arguments, out output, out exitcode, null, timeout);
        }

        /// <summary>
        /// Returns true only when the process started and exited within the timeout. It returns
        /// false on timeout, where the process is killed and exitcode stays 0, when Start returns
        /// false, or on an exception while starting or running the process, which also clears
        /// output. output holds the stdout and stderr lines interleaved in arrival order, and
        /// stdoutCallback receives every line from both streams.
        /// </summary>
        public static bool executeShellCommand(string command, string arguments, out string output, out int exitcode, Action<string> stdoutCallback = null, int timeout = SHELL_CMD_TIMEOUT, string workingDirectory = null)
        {
            bool success = false;
            output = string.Empty;
            StringBuilder outputBuilder = new StringBuilder();
            exitcode = 0;
            // Counts the null end-of-stream events; it reaches 2 once stdout and stderr have both
            // closed.
            int EOF = 0;
            if (timeout <= 0)
                timeout = SHELL_CMD_TIMEOUT;
            string cmdPath, cmdArgs;
            // Example: "tool.exe -v" with arguments "-q" gives cmdPath as the found path of
            // tool.exe and cmdArgs "-v", so the final Arguments is "-v -q".
            splitCommandLine(command, out cmdPath, out cmdArgs);
            UpdateProcessEnvVar();
            try
            {
                using (Process prcss = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = cmdPath.Trim().Trim('"');
                    startInfo.Arguments = (cmdArgs + " " + arguments).Trim();
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = true;
                    startInfo.RedirectStandardError = true;
                    startInfo.RedirectStandardInput = true;
                    startInfo.CreateNoWindow = true;
                    if (workingDirectory != null)
                        startInfo.WorkingDirectory = workingDirectory;
                    prcss.StartInfo = startInfo;
                    Logger.Log("Running command: " + startInfo.FileName + " " + startInfo.Arguments);
                    // Only a warning, because a bare name such as cmd that was not resolved can
                    // still be started from PATH.
                    if (!System.IO.File.Exists(startInfo.FileName))
                        Logger.Log("Warning: File not found! (may be normal for cmd shell commands)");
                    // One handler serves both streams, one line at a time under a lock. Exceptions,
                    // including those from the callback, are swallowed so they never escape on the
                    // reader threads.
                    DataReceivedEventHandler outputDataHandler = (sender, e) =>
                    {
                        lock (outputBuilder)
                        try
                        {
                            if (e.Data == null)
                                EOF++;
                            else
                            {
                                outputBuilder.AppendLine(e.Data);
                                stdoutCallback?.Invoke(e.Data);
                            }
                        }
                        catch { }
                    };
                    // Both events share one handler and one buffer, so stderr lines are mixed into
                    // output rather than kept apart.
                    prcss.OutputDataReceived += outputDataHandler;
                    prcss.ErrorDataReceived += outputDataHandler;
                    if (prcss.Start())
                    {
                        // Reading both streams asynchronously keeps either pipe from filling and
                        // blocking the child.
                        prcss.BeginOutputReadLine();
                        prcss.BeginErrorReadLine();

                        success = prcss.WaitForExit(timeout);

                        if (!success)
                        {
                            prcss.Kill();
                            prcss.WaitForExit(1000);
                            outputBuilder.AppendLine("Process killed after timeout!");
                            output = outputBuilder.ToString();
                        }
                        else
                        {
                            // WaitForExit with a timeout does not wait for the asynchronous
                            // readers to drain. This loop polls every 100 ms for up to 2 seconds
                            // for both end-of-stream events, so lines still buffered at exit are
                            // kept.
                            DateTime timeoutAt = System.DateTime.Now.AddSeconds(2);
                            while (EOF != 2 && System.DateTime.Now < timeoutAt)
                                System.Threading.Thread.Sleep(100);
                            exitcode = prcss.ExitCode;
                            output = outputBuilder.ToString();
                        }
                        prcss.CancelOutputRead();
                        prcss.CancelErrorRead();
                        string outstr = (output != string.Empty) ? "\n" + output : "<empty>";
                        Logger.Log("Command output: " + outstr);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception running command: {0} {1}", command, arguments ?? "");
                output = string.Empty;
            }
            return success;
        }

        /// <summary>
        /// Starts the process with no redirection, and command is used as the file name without
        /// splitCommandLine. With wait false it returns true as soon as the process starts and
        /// exitcode stays 0. With wait true it blocks until exit with no timeout.
        /// </summary>
        public static bool executeShellCommand(string command, string arguments, out int exitcode, bool wait = false)
        {
            exitcode = 0;
            try
            {
                UpdateProcessEnvVar();
                using (Process prcss = new Process())
                {
                    ProcessStartInfo startInfo = new ProcessStartInfo();
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = command.Trim().Trim('"');
                    startInfo.Arguments = arguments?.Trim();
                    startInfo.UseShellExecute = false;
                    startInfo.RedirectStandardOutput = false;
                    startInfo.RedirectStandardError = false;
                    startInfo.RedirectStandardInput = false;
                    startInfo.CreateNoWindow = true;
                    prcss.StartInfo = startInfo;
                    Logger.Log(string.Format("Running command (wait={0}): {1} {2}", wait, startInfo.FileName, startInfo.Arguments));
                    if (!System.IO.File.Exists(startInfo.FileName))
                        Logger.Log("Warning: File not found! (may be normal for cmd shell commands)");
                    if (prcss.Start())
                    {
                        if (wait)
                        {
                            prcss.WaitForExit();
                            exitcode = prcss.ExitCode;
                            Logger.Log("Command exitcode is {0}", exitcode);
                        }
                        return true;
                    }
                    else
                        Logger.Log("Failed to run command!");
                }
            }
            catch (Exception ex)
            {
                Logger.LogException(ex, "Exception running command: {0} {1}", command, arguments ?? "");
            }
            return false;
        }

        /// <summary>
        /// On success, proc holds the started process. Any exception, such as the user declining
        /// the elevation prompt, returns false with proc null. UseShellExecute must be true on
        /// Windows for the runas verb to apply.
        /// </summary>
        public static bool RunElevated(string application, string arguments, out Process proc)
        {
            using (Process prcss = new Process())
            {
                ProcessStartInfo startInfo = new ProcessStartInfo();
                if (Platform.isWindows)
                {
                    startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    startInfo.FileName = application;
                    startInfo.Arguments = arguments;
                    startInfo.UseShellExecute = true;
                    startInfo.CreateNoWindow = true;
                    startInfo.Verb = "runas";
                }
                else
                {
                    // Every ".dll" in the name is removed and the result is passed quoted to sudo,
                    // so "/opt/app/Tool.dll" runs as sudo "/opt/app/Tool" followed by the
                    // arguments.
                    application = application.Replace(".dll", "");
                    startInfo.Arguments = "\"" + application + "\" " + arguments;
                    startInfo.FileName = "sudo";
                    startInfo.CreateNoWindow = false;
                    startInfo.UseShellExecute = false;
                    startInfo.WindowStyle = ProcessWindowStyle.Normal;
                }

                proc = null;
                try
                {
                    proc = Process.Start(startInfo);
                    return true;
                }
                catch
                {
                }
                return false;
            }
        }

        /// <summary>
        /// A leading quoted span is taken as the command. Otherwise the line is split at the first
        /// space. If that first word is not a findable file, each longer prefix ending at a space
        /// is tried, so "C:\Program Files\app.exe -x" yields that path and "-x" when the file
        /// exists. If nothing matches, the first-word split stands.
        /// </summary>
        public static void splitCommandLine(string cmdLine, out string command, out string args)
        {
            cmdLine = cmdLine.Trim();
            var m = System.Text.RegularExpressions.Regex.Match(cmdLine, @"^("".*?"")(.*)$");
            if (m.Success)
            {
                command = m.Groups[1].Value;
                string rpath;
                if (FindExecutablePath(command.Trim('"'), out rpath))
                    command = rpath;
                args = m.Groups[2].Value;
            }
            else
            {
                var p = cmdLine.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
                command = p.Length > 1 ? p[0] : cmdLine;
                args = p.Length > 1 ? p[1] : "";
                // The added trailing space makes the whole line the last prefix tried, so a spaced
                // path with no arguments is still found.
                cmdLine += " ";
                string rpath;
                if (FindExecutablePath(command, out rpath))
                    command = rpath;
                else
                {
                    int idx = 0;
                    while (idx >= 0)
                    {
                        idx = cmdLine.IndexOf(' ', idx + 1);
                        if (idx >= 0 && FindExecutablePath(cmdLine.Substring(0, idx), out rpath))
                        {
                            command = rpath;
                            args = cmdLine.Substring(idx);
                            break;
                        }
                    }
                }
            }
            args = args.Trim();
            command = command.Trim().Trim('"');
            // Scripts and installers run through cmd /c. For example, C:\Tools\run.bat with args x
            // becomes command cmd and args /c "C:\Tools\run.bat x", and a path containing spaces
            // is quoted inside that string.
            if (Regex.IsMatch(command, @"\.(bat|cmd|vbs|ps1|msi)$", RegexOptions.IgnoreCase))
            {
                if (command.IndexOf(" ") >= 0)
                    command = "\""+command+"\"";
                args = "/c \""+ command + " " + args + "\"";
                command = "cmd";
            }
        }

        /// <summary>
        /// Tries file as given, then with .exe, .com, .bat and .cmd added, in that order. A name
        /// with no directory part is also looked up through Util.LocateInPATH, whose result is
        /// combined with the name as a directory. Any exception returns false.
        /// </summary>
        private static bool FindExecutablePath(string file, out string fullPath)
        {
            fullPath = null;
            string[] extensions = new string[] { "", ".exe", ".com", ".bat", ".cmd" };
            try
            {
                bool findPath = Path.GetFileName(file) == file;
                foreach (var ext in extensions)
                {
                    string tststr = file + ext;
                    if (File.Exists(tststr))
                    {
                        fullPath = Path.GetFullPath(tststr);
                        return true;
                    }
                    else if (findPath)
                    {
                        var fpath = Util.LocateInPATH(tststr, true);
                        string combinedpath;
                        if (fpath != null && File.Exists(combinedpath = Path.Combine(fpath, tststr)))
                        {
                            fullPath = combinedpath;
                            return true;
                        }
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// User values override machine values of the same name. The path entries are joined
        /// machine first, then user, with semicolons. Variables are only set, never removed, so
        /// names that exist only in this process keep their values.
        /// </summary>
        public static void UpdateProcessEnvVar()
        {
            var machineEnv = System.Environment.GetEnvironmentVariables(EnvironmentVariableTarget.Machine);
            var userEnv = System.Environment.GetEnvironmentVariables(EnvironmentVariableTarget.User);
            var variables = new System.Collections.Generic.Dictionary<string,string>();

            string pathVars = "";
            foreach (var key in machineEnv.Keys)
            {
                if (key.ToString().ToLower() == "path")
                    pathVars = string.Format("{0};",machineEnv[key]);
                else
                    variables[key.ToString()] = (string)machineEnv[key];
            }
            foreach (var key in userEnv.Keys)
            {
                if (key.ToString().ToLower() == "path")
                    pathVars += string.Format("{0};",userEnv[key]);
                else
                    variables[key.ToString()] = (string)userEnv[key];
            }
            // Trimming drops the trailing separator, and with no path in either scope the value
            // becomes empty.
            variables["path"] = pathVars.Trim(';');

            foreach (var kvp in variables)
            {
                try
                {
                    // A failure on one variable is logged and the remaining variables are still
                    // set.
                    System.Environment.SetEnvironmentVariable(kvp.Key, kvp.Value, EnvironmentVariableTarget.Process);
                }
                catch (Exception ex)
                {
                    Logger.LogException(ex, "Exception in Machine Env Set variable "+kvp.Key);
                }
            }
        }
    }
}
