/*
 * Command-line entry point that decides whether to queue one of two toasts for a standby feature
 * and turns the outcome into an exit code. After finding the associated app package and the
 * SsCmd.exe helper, promoteenable checks the feature's state, any past automatic enabling and
 * recent resume days. It then shows the enable toast and turns the feature on with a preset.
 * promptupdate shows the update toast only when the feature is on and the last wake was manual.
 */
using System;
using System.Linq;
using Windows.ApplicationModel;
using Windows.Management.Deployment;

namespace SsPromoter
{
    using EventLogger.Net;
    using System.Diagnostics;

    /// <summary>
    /// Due to PCW type code running on startup/Powershell/Exe types: Please do not use async code directly in Main as this can cause .NET/JIT setup issues
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                EtwLogger.WriteLog(EtwLogger.Level.Verbose, "Usage: {0} <promoteenable|promptupdate>", System.AppDomain.CurrentDomain.FriendlyName);
                return 1;
            }
            EtwLogger.WriteLog(EtwLogger.Level.Informational, "Params: {0}", string.Join(" ", args));

            // An empty result means the package is not installed for the current user or the
            // lookup failed; both end the run quietly.
            string pfn = GetTargetUwpAppPfn();
            if (pfn == "")
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "Target app for toast message was not found.");
                return 0; //return 0 to avoid Event Log error from "Process Launcher Health Monitor"
            }
            EtwLogger.WriteLog(EtwLogger.Level.Informational, "Target UWP app: {0}", pfn);

            SsCmd ssCmd;
            try
            {
                ssCmd = new SsCmd();
            }
            catch (Exception ex)
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "SsCmd.exe was not found: {0}", ex.Message);
                return 6;
            }

            if (args[0] == "promoteenable")
            {
                int enabled = ssCmd.IsEnabled();
                // IsEnabled returns SsCmd.exe's exit code: -2 is taken as the service not running
                // and 1 as already on; any other value goes on to the checks below.
                if (enabled == -2)
                {
                    EtwLogger.WriteLog(EtwLogger.Level.Informational, "Smart Standby service is not running.");
                    return 0;
                }
                else if (enabled == 1)
                {
                    EtwLogger.WriteLog(EtwLogger.Level.Informational, "Smart Standby is already On.");
                    return 0;
                }

                if (ssCmd.HasEnabledByAuto() == 1)
                {
                    EtwLogger.WriteLog(EtwLogger.Level.Informational, "Smart Standby is Off, but has been turned on automatically before.");
                    return 0;
                }

                // Needs resume events on at least 5 of the days back to midnight seven days ago;
                // with resumes on only 4 distinct days the run returns 5 without a toast.
                int dates = EventLogs.GetDatesPcInUse(7);
                if (dates < 5)
                {
                    return 5;
                }

                // The feature is switched on as soon as the toast is queued; a failed queue
                // returns 2 and leaves it off.
                if (ShowToastMessage(Constants._ToastMessageEnableGuid, pfn))
                {
                    if (ssCmd.EnableWithPreset() != 0)
                    {
                        EtwLogger.WriteLog(EtwLogger.Level.Informational, "An error occurred while enabling with preset config.");
                        return 7;
                    }
                }
                else
                {
                    return 2;
                }
            }
            else if (args[0] == "promptupdate")
            {
                if (ssCmd.IsEnabled() != 1)
                {
                    EtwLogger.WriteLog(EtwLogger.Level.Informational, "Smart Standby is NOT turned on.");
                    return 0;
                }

                // An exit code of 0 is read as the last wake coming from the feature itself, so no
                // prompt is shown; any other value, errors included, shows the toast.
                if (ssCmd.IsLastWakeManual() == 0)
                {
                    EtwLogger.WriteLog(EtwLogger.Level.Informational, "The last hibernation wake was initiated by Smart Standby.");
                    return 0;
                }

                if (!ShowToastMessage(Constants._ToastMessageUpdateGuid, pfn))
                {
                    return 2;
                }
            }
            else
            {
                EtwLogger.WriteLog(EtwLogger.Level.Verbose, "Wrong parameter.");
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Looks through the current user's packages (String.Empty user id) for one whose family
        /// name equals VantagePfn; returns that name, or an empty string if no package matches or
        /// the lookup throws.
        /// </summary>
        private static string GetTargetUwpAppPfn()
        {
            string pfn = "";
            var packageManager = new PackageManager();
            try
            {
                var packages = packageManager.FindPackagesForUser(String.Empty);
                if (packages != null)
                {
                    foreach (var package in packages)
                    {
                        if (package?.Id?.FamilyName == Constants.VantagePfn)
                        {
                            pfn = Constants.VantagePfn;
                            break;
                        }
                    }
                }
            }
            catch(Exception ex)
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "packageManager.FindPackages() failed, error message: {0}", ex.Message);
            }
            return pfn;
        }

        private static bool ShowToastMessage(string toastGuid, string assocAppPfn)
        {
            try
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "Launching a toast for {0}...", toastGuid);

                MessageDispatcher dispatcher = new MessageDispatcher();
                // Result blocks until the async dispatch finishes, keeping Main synchronous;
                // dispatch failures already come back as false, and anything thrown here is logged
                // and gives false.
                var queued = dispatcher.SendToastMessageAsync(toastGuid, assocAppPfn);
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "The toast was {0} queued.", queued.Result? "successfully" : "NOT");
                return queued.Result;
            }
            catch(Exception ex)
            {
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "Could not show the toast with exception: {0}", ex.Message);
            }
            return false;
        }

    }
}
