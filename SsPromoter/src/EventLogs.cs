/*
 * Counts the distinct days in a recent window on which the System event log holds a resume-type
 * entry, matched by source name and event id, to judge how regularly the PC is used.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using EventLogger.Net;

namespace SsPromoter
{
    class EventLogs
    {
        public static int GetDatesPcInUse(int datesToExamine)
        {
            if (datesToExamine < 0)
                return 0;

            using (EventLog systemLog = new EventLog("System"))
            {
                List<DateTime> days = new List<DateTime>(); //days when pc resumes from sleep
                // Walks from newest to oldest so the loop can stop at the first entry older than
                // the cutoff.
                for (int index = systemLog.Entries.Count - 1; index >= 0; index--)
                {
                    EventLogEntry entry = systemLog.Entries[index];
                    // The cutoff is midnight N days ago, so with N = 7 the seven previous calendar
                    // days and today can all count.
                    if (entry.TimeGenerated < DateTime.Today.AddDays(-1 * datesToExamine))
                    {
                        break;
                    }
                    if ((entry.Source.Contains("Power-Troubleshooter") && entry.InstanceId == 1)
                        ||(entry.Source.Contains("Kernel-Power") && entry.InstanceId == 507)
                        ||(entry.Source.Contains("Kernel-General") && entry.InstanceId == 12) )
                    {
                        // Only the date part is kept, so three resumes on one day add one.
                        if (!days.Contains(entry.TimeGenerated.Date))
                        {
                            days.Add(entry.TimeGenerated.Date);
                        }
                    }
                }
                EtwLogger.WriteLog(EtwLogger.Level.Informational, "Number of dates where a resume event occurs in the past {0} days: {1}", datesToExamine, days.Count());
                return days.Count();
            }
        }
    }
}
