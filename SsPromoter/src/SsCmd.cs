/*
 * Wraps the SsCmd.exe helper in the application's base directory: each query method runs it hidden
 * with a single argument, waits for it to exit and returns its exit code as the answer.
 */
using System;
using System.Diagnostics;
using System.IO;
using EventLogger.Net;

namespace SsPromoter
{
    class SsCmd
    {
        readonly private string exePath = System.AppDomain.CurrentDomain.BaseDirectory + "SsCmd.exe";

        /// <summary>
        /// Checks for the executable up front so Program can report a missing helper once, with
        /// exit code 6, instead of failing on each call.
        /// </summary>
        public SsCmd()
        {
            if(!File.Exists(exePath))
            {
                throw new FileNotFoundException();
            }
        }

        public int IsEnabled()
        {
            return RunSsCmdNoWindow("IsEnabled");
        }

        public int EnableWithPreset()
        {
            return RunSsCmdNoWindow("EnableWithPreset");
        }

        public int IsLastWakeManual()
        {
            return RunSsCmdNoWindow("IsLastWakeManual");
        }

        public int HasEnabledByAuto()
        {
            return RunSsCmdNoWindow("HasEnabledByAuto");
        }

        public int RunSsCmdNoWindow(string arg)
        {
            using (Process p = new Process())
            {
                p.StartInfo.FileName = exePath;
                p.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                p.StartInfo.Arguments = arg;
                p.Start();
                // Blocks until the helper exits; only then can ExitCode be read.
                p.WaitForExit();

                // Off Windows an exit code is one byte, so -2 arrives as 254 and is read back signed.
                int exitCode = Environment.OSVersion.Platform == PlatformID.Win32NT ? p.ExitCode : (sbyte)p.ExitCode;
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "SsCmd {0} returned: {1}", arg, exitCode);

                return exitCode;
            }
        }
    }
}
