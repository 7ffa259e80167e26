// Stand-in for EventLogger.Net, the outside ETW logging library, which can't be had here.
// It writes each formatted line with its level to standard error.
using System;

namespace EventLogger.Net
{
    public static class EtwLogger
    {
        /// <summary>
        /// The ETW levels that the programs name, with ETW's numbers.
        /// </summary>
        public enum Level
        {
            Error = 2,
            Warning = 3,
            Informational = 4,
            Verbose = 5
        }

        public static void WriteLog(Level level, string format, params object[] args)
        {
            Console.Error.WriteLine("[{0}] {1}", level, string.Format(format, args));
        }
    }
}
