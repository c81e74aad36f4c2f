/*
 * Drives one install, uninstall or query run for a single RuntimeInfo held in the static runtime
 * field. Run stores the info and calls the stages in a fixed order; most of them return whether
 * runtime.Result is still OK, and the remaining stages are skipped after the first failure before
 * the finished or error path is taken. Progress goes through ReportProgress, which logs it and
 * hands it to the OnProgress handler, and the handler's reply comes back to the caller. The is*
 * properties read runtime, so they can only be used after Run has set it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using JaldaTro;

namespace Talvavan.BRIVETOR
{
    public static class InstallController
    {
        public static EventHandler<RuntimeInfo> OnProgress;

        static RuntimeInfo runtime;
        public static bool isInteractive { get{ return runtime.GUIMode == UIMode.Interactive; } }
        public static bool isHidden { get { return runtime.GUIMode == UIMode.Hidden; } }
        public static bool isReduced { get { return runtime.GUIMode == UIMode.Reduced; } }
        public static bool isUninstall { get{ return runtime.Command.ToLower() == "uninstall"; } }
        /// <summary>
        /// True when the package's PreviousVersions setting equals Constants.AllowMultipleVersions;
        /// step_Check uses it to skip the running-process test.
        /// </summary>
        public static bool isMultifolder { get { return runtime.Package.Settings.ItemValue("PreviousVersions") == Constants.AllowMultipleVersions; } }

        /// <summary>
        /// Updates the caller's runtime and reports a fresh copy, so that listeners see only the
        /// progress and popup fields; their reply and selected button come back to the runtime.
        /// </summary>
        public static UIReply ReportProgress(RuntimeInfo runInfo, ExecuteStep step, int percent = -1, string message = null, ProgressMessageType msgType = ProgressMessageType.Info)
        {
            runInfo.Reply = UIReply.OK;
            runInfo.executeStep = step;
            runInfo.percentage = percent;
            runInfo.messageType = msgType;
            runInfo.message = message;

            // Only these fields are copied. Title, buttons, timeout and selected button let a
            // listener show a popup, and the listener writes its answer into Reply and
            // SelectedButton of this copy.
            RuntimeInfo progress = new RuntimeInfo() { Reply = UIReply.OK, executeStep = step, percentage = percent, messageType = msgType, message = message, title = runInfo.title, Buttons = runInfo.Buttons, PopupTimeout = runInfo.PopupTimeout, SelectedButton = runInfo.SelectedButton };
            runInfo.Reply = ReportProgress(progress);
            runInfo.SelectedButton = progress.SelectedButton;
            return runInfo.Reply;
        }

        public static UIReply ReportProgress(RuntimeInfo progress)
        {
            UIReply ret = UIReply.OK;

            // Every report is logged, whether or not a listener is attached.
            Logger.Log($"[Progress] {progress.executeStep} {progress.percentage}% [{progress.messageType}] {progress.title}: {progress.message}");

            try
            {
                if (OnProgress != null)
                {
                    // The handler is called with a null sender and may change progress.Reply. If
                    // it throws, the exception is swallowed and ret keeps its default OK.
                    OnProgress.Invoke(null, progress);
                    ret = progress.Reply;

                    if (progress.messageType == ProgressMessageType.Popup)
                    {
                        // SelectedButton indexes Buttons. An out-of-range index throws here, but
                        // the catch below absorbs it and the reply already read is still returned.
                        Logger.Log($"[Progress] UI Popup Response: {progress.Buttons[progress.SelectedButton]}");
                    }
                }
            }
            catch {}

            return ret;
        }

        public static void Run(RuntimeInfo info)
        {
            bool isOK = false;

            runtime = info;

            try
            {
                isOK = Initialize();

                if (isOK)
                {
                    // CopyLocally's result is not stored in isOK, so a failed cache copy still
                    // lets the run go on from the original location, as its warning says.
                    // OpenPackage then replaces the Exception result it set.
                    CopyLocally();
                }

                if (isOK)
                {
                    isOK = OpenPackage();
                }

                if( isOK )
                {
                    isOK = step_Splash();
                }

                if (isOK)
                {
                    isOK = step_EULA();
                }

                if (isOK)
                {
                    isOK = step_Options();
                }

                if (isOK)
                {
                    // step_Check runs before step_Execute, so a running process listed in the
                    // package stops the run before any install work starts.
                    isOK = step_Check();
                }

                if (isOK)
                {
                    isOK = step_Execute();
                }

            }
            catch (Exception ex)
            {
                isOK = false;
                Logger.Log(ex);

                runtime.Result = ResultCode.Exception;
                runtime.message = ex.Message + "\n\n" + ex.ToString();
                runtime.messageType = ProgressMessageType.Error;

                // info is the same object as runtime, so the error fields set above are what the
                // listener receives.
                ReportProgress(info);
            }

            if (isOK)
            {
                step_Finished();

                step_Reboot();
            }
            else
            {
                // error in install or previous info
                step_Error();
            }
        }

        static bool Initialize()
        {
            return true;
        }

        static bool CopyLocally()
        {
            // Only installs from a network path are copied. The copy keeps its file name inside
            // the package cache folder, and SourcePackageFile keeps the original path once
            // PackageFile points at the copy.
            if ((runtime.Command.ToLower() == "install") && FileHelper.isNetworkPath(runtime.PackageFile))
            {
                runtime.UIstep = UIStep.CacheCopy;
                InstallController.ReportProgress(runtime);

                string target = FileHelper.safePathCombine(Constants.BRIVETORPackageCache, Path.GetFileName(runtime.PackageFile));

                // A non-negative return from CopyFile counts as success.
                if (FileHelper.CopyFile(runtime.PackageFile, target, true) >= 0)
                {
                    runtime.SourcePackageFile = runtime.PackageFile;
                    runtime.PackageFile = target;
                }
                else
                {
                    runtime.Result = JaldaTro.ResultCode.Exception;
                    runtime.messageType = ProgressMessageType.Warning;
                    runtime.message = "Failed to copy package to Cache, continuing with original network location (might be slower)";
                    InstallController.ReportProgress(runtime);

                    return false;
                }
            }

            return true;
        }

        static bool OpenPackage()
        {
            runtime.Result = PackageLoader.LoadPackage(runtime);

            return (runtime.Result == ResultCode.OK);
        }

        static bool step_Splash()
        {
            if (isInteractive)
            {
            }
            else if (isReduced)
            {
            }

            return (runtime.Result == ResultCode.OK);
        }

        static bool step_EULA()
        {
            if (isInteractive || isReduced)
            {
                if (isUninstall)
                {
                }
                else
                {
                }
            }

            return (runtime.Result == ResultCode.OK);
        }

        static bool step_Options()
        {
            if (isInteractive)
            {
            }
            else if (isReduced)
            {
            }

            return (runtime.Result == ResultCode.OK);
        }

        static bool step_Execute()
        {
            // ReportProgress is registered before dispatching, so it is in place while the
            // installer or uninstaller runs.
            ReportProgressController.RegisterObserver(ReportProgress);

            switch( runtime.Command.ToLower())
            {
                case "install":
                case "extract":
                    runtime.Result = PackageInstaller.InstallPackage(runtime);
                    break;

                case "uninstall":
                    runtime.Result = PackageUninstaller.UninstallPackage(runtime);
                    break;

                // The query commands fill out lists that are not kept here; only their result code
                // is stored.
                case "getpostinstallupdates":

                    List<string> setupFiles;

                    runtime.Result = PackageInstaller.GetPostInstallUpdates(runtime, out setupFiles);
                    break;

                case "getdependencies":
                    List<ComponentInfo> dependencies;

                    runtime.Result = PackageInstaller.GetDependencies(runtime, out dependencies);
                    break;

                case "getaddons":
                    List<ComponentInfo> addOns;

                    runtime.Result = PackageInstaller.GetAddOnComponents(runtime, out addOns);
                    break;

                case "getpreinstallchecks":
                    List<string> preinstallChecks;

                    runtime.Result = PackageInstaller.GetPreinstallChecks(runtime, out preinstallChecks);
                    break;

                // Any other command fails with InvalidSyntax.
                default:
                    runtime.Result = ResultCode.InvalidSyntax;
                    break;
            }

            return (runtime.Result == ResultCode.OK);
        }

        static bool step_Check()
        {
            // The process check runs only in hidden mode, for packages that do not allow multiple
            // versions, and when the run is not forced.
            if (isHidden && !isMultifolder && !runtime.byForce)
            {
                String currentlyRunning;
                // runtime.Package?.StopProcesses passes null when no package is loaded.
                if (CloseProcess.IsProcessRunning(runtime.Package?.StopProcesses, out currentlyRunning))
                {
                    runtime.Result = ResultCode.PreInstallProcessNotClosedError;
                    Logger.LogError("Quit Installation. Please close the following process before installation: {0}.", currentlyRunning);
                }
            }

            return (runtime.Result == ResultCode.OK);
        }

        static void step_Finished()
        {
            if (isInteractive)
            {
            }
            else if (isReduced)
            {
            }
        }

        static void step_Error()
        {
            if (isInteractive)
            {
            }
            else if (isReduced)
            {
            }
        }

        static void step_Reboot()
        {
            switch (runtime.Result)
            {
                case ResultCode.RebootRequired:
                case ResultCode.ComponentInUse:
                case ResultCode.FileInUse:
                    break;
            }
        }
    }
}
