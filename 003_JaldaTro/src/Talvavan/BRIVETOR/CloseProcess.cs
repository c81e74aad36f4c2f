/*
 * Lists running processes named in a table of stop rules so a caller can ask the user to close
 * them. FindProcessToBeClosed builds a comma-terminated list of window titles or names, and
 * IsProcessRunning reports whether that list is non-empty.
 */
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;

namespace Talvavan.BRIVETOR
{
    public static class CloseProcess
    {
        public static string FindProcessToBeClosed(SerializableTable stopProcess)
        {
            string runningProcess = string.Empty;

            int BRIVETORManagerProcessId = Process.GetCurrentProcess().Id;
            
            foreach (DataRow row in stopProcess.Rows)
            {
                string processName = JaldaTro.Util.GetColumnValue(row, "ProcessName");
                // Strips any extension so a row value such as "editor.exe" matches the process
                // name "editor".
                processName = Path.GetFileNameWithoutExtension(processName);
                
                foreach (Process p in Process.GetProcessesByName(processName))
                {
                    // Skips the current process, so this program never lists itself, though other
                    // instances with the same name are still listed.
                    if (p.Id != BRIVETORManagerProcessId)
                    {
                        if (JaldaTro.Util.GetColumnValue(row, "AskUser", false) == true)
                        {
                            // Each matching instance adds its own entry, so two open windows
                            // titled Editor give "Editor,Editor,".
                            runningProcess = runningProcess
                                                + (string.IsNullOrEmpty(p.MainWindowTitle) ? processName : p.MainWindowTitle)
                                                + ",";
                        }
                    }
                }

            }
            return runningProcess;
        }

        public static bool IsProcessRunning(SerializableTable stopProcess, out string runningProcess)
        {
            runningProcess = string.Empty;
            runningProcess = FindProcessToBeClosed(stopProcess);

            if (runningProcess != string.Empty || !Regex.IsMatch(runningProcess, "^,*$"))
            {
                return true;
            }

            return false;
        }
    }
}
