/*
 * Writes each message twice, once to EtwLogger at the given level and once to the console, using
 * the same format string and arguments.
 */
using System;
using EventLogger.Net;

namespace AutonomicMgr
{
    internal static class Logging
    {
        public static void Write(EtwLogger.Level requestLevel, string formatMsg, params object[] args)
        {
            EtwLogger.WriteLog(requestLevel, formatMsg, args);

            Console.WriteLine(formatMsg, args);
        }
    }
}
