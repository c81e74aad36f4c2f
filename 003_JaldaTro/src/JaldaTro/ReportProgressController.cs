/*
 * Sends each progress report to every registered UpdateResult callback in the order they were
 * registered. The list is static and shared by the whole process, and nothing removes entries from
 * it, so a callback registered twice receives each report twice.
 */
using System.Collections.Generic;

namespace JaldaTro
{
    public class ReportProgressController
    {
        private static List<UpdateResult> updateList = new List<UpdateResult>();
        public static void RegisterObserver(UpdateResult info)
        {
            updateList.Add(info);
        }
        public static void UpdateProgress(RuntimeInfo runInfo, ExecuteStep step, int percent = -1, string message = null, ProgressMessageType msgType = ProgressMessageType.Debug)
        {
            foreach (UpdateResult delUpdateProgress in updateList)
            {
                delUpdateProgress(runInfo, step, percent, message, msgType);
            }
        }
    }
}
