/*
 * Parses a command word and runs the matching task: exporting a trace to XML, extracting a short
 * interval file, printing intervals or analysis, the daily analysis, or the time zone history. An
 * optional leading -w flag applies the auto-wake adjustment to the printing commands. The daily
 * analysis runs the whole chain in order. ExtractAllDatesEtls first turns each day's trace into an
 * interval file. The auto-wake file is then built, and the analyzer adjusts the data, regenerates
 * its XML and predicts active hours, which go to the registry. A sufficiency flag is then written
 * and old interval files are cleaned up. Any exception escaping a command is logged and turned
 * into exit code 3.
 */
using EventLogger.Net;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace AutonomicMgr
{
    class Program
    {
        /// <summary>
        /// Exit codes: 0 for success, 1 for missing arguments (help shown), 2 for an unknown
        /// command, 3 for an exception.
        /// </summary>
        static int Main(string[] args)
        {
            // The arguments are copied into a list so the -w flag can be removed, leaving the
            // command at index 0 and its path at index 1 for every branch.
            List<string> argsList = args.ToList();
            try
            {
                bool applyAutoWakeAdjustment = false;
                // -w is accepted only as the first argument and is removed so the command sits at
                // index 0.
                if (1 <= argsList.Count && argsList[0] == "-w")
                {
                    applyAutoWakeAdjustment = true;
                    argsList.RemoveAt(0);
                }

                // A lone "-w" leaves the list empty after removal, so it shows help and returns 1
                // just like no arguments.
                if (argsList.Count < 1)
                {
                    ShowHelp();
                    return 1;
                }

                // string.Compare with ignoreCase true returns 0 on a match, so "EXPORT" and
                // "export" are treated alike; the branches are tested in order and the first match
                // wins.
                if (0 == string.Compare(argsList[0], "export", true))
                {
                    // Without a second argument the parameterless constructor chooses its own
                    // target; otherwise the given ETL path is converted.
                    EtlConverter converter = argsList.Count < 2 ? new EtlConverter() : new EtlConverter(argsList[1]);
                    converter.ConvertToXml();
                }
                else if (0 == string.Compare(argsList[0], "extract", true))
                {
                    string path;
                    if (2 <= argsList.Count)
                    {
                        path = argsList[1];
                    }
                    else
                    {
                        DirectoryInfo directory = new DirectoryInfo(Constants.MyTempFolder);
                        // File names carry a sortable date, so the highest name is the newest
                        // trace; an empty folder makes First throw.
                        path = directory
                            .EnumerateFiles(Constants.UserTraceSearchPattern + ".xml")
                            .OrderByDescending(f => f.Name)
                            .First().FullName;
                    }
                    PresenceAnalyzer analyzer =
                        new PresenceAnalyzer(path);
                    // Called without a folder here, whereas ExtractAllDatesEtls passes the program
                    // data folder for the daily files.
                    analyzer.ExtractToShortXml();
                }
                else if (0 == string.Compare(argsList[0], "printIntervals", true))
                {
                    // The analyzer reads the given XML, or its own default file when no path
                    // follows the command.
                    PresenceAnalyzer analyzer = argsList.Count < 2 ? new PresenceAnalyzer() : new PresenceAnalyzer(argsList[1]);
                    if (applyAutoWakeAdjustment)
                    {
                        // Applied before printing, so only runs started with -w show adjusted
                        // intervals.
                        analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                    }

                    analyzer.presenceInfo.PrintIntervals();
                }
                else if (0 == string.Compare(argsList[0], "printAdjustedXml", true))
                {
                    if (argsList.Count < 2)
                    {
                        // Static call that needs no analyzer; the overload without a path reads
                        // its default normalized file.
                        PresenceInfo.PrintAdjustedIntervalsFromXml();
                    }
                    else
                    {
                        PresenceInfo.PrintAdjustedIntervalsFromXml(argsList[1]);
                    }
                }
                else if (0 == string.Compare(argsList[0], "printAnalysis", true))
                {
                    PresenceAnalyzer analyzer = argsList.Count < 2 ? new PresenceAnalyzer() : new PresenceAnalyzer(argsList[1]);
                    if (applyAutoWakeAdjustment)
                    {
                        analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                    }
                    // The map is printed before the sufficiency check, so it appears even when the
                    // data is too thin to predict from.
                    analyzer.presenceInfo.PrintUserPresenceMap();

                    var isDataSufficient = analyzer.presenceInfo.IsPresenceDataSufficient;
                    Console.WriteLine($"Presence data is {(isDataSufficient ? "" : "NOT ")}sufficient.");

                    if (isDataSufficient)
                    {
                        // Predictions are printed one per line, and only when the data is
                        // sufficient.
                        analyzer.PredictActiveHours().ToList().ForEach(Console.WriteLine);
                    }
                }
                else if (0 == string.Compare(argsList[0], "dailyAnalysis", true))
                {
                    Logging.Write(EtwLogger.Level.Informational, "Begin daily analysis by {0}.", Environment.UserName);

                    // Starts false so that a run where no day yields an interval file still writes
                    // 0 to the registry flag.
                    bool isSufficient = false;
                    try
                    {
                        // The analysis runs only when at least one daily trace yielded a usable
                        // interval file.
                        if (ExtractAllDatesEtls())
                        {
                            // A failure building the auto-wake file is logged only, so the analysis
                            // carries on without it.
                            try
                            {
                                AutoWakeXml.BuildAndSave();
                            }
                            catch (Exception e)
                            {
                                Logging.Write(EtwLogger.Level.Error, "Exception occurred in creating AutoWakes.xml: {0}", e.Message);
                            }

                            // The parameterless analyzer picks its default source, and that file's
                            // full path is logged for diagnosis.
                            PresenceAnalyzer analyzer = new PresenceAnalyzer();
                            Logging.Write(EtwLogger.Level.Verbose, "Data source: {0}", analyzer.TargetXml.FullName);
                            // Unlike the printing commands, the daily run always applies the
                            // auto-wake adjustment, with no need for -w.
                            analyzer.presenceInfo.ApplyAdjustmentByAutoWake();
                            analyzer.presenceInfo.GenerateXml();

                            isSufficient = analyzer.presenceInfo.IsPresenceDataSufficient;
                            Logging.Write(EtwLogger.Level.Informational, "Presence data is {0}sufficient.", isSufficient ? "" : "NOT ");

                            if (isSufficient)
                            {
                                var activeHours = analyzer.PredictActiveHours();
                                analyzer.SaveActiveHours(activeHours);
                                // Each active hour is appended in angle brackets, so the log line
                                // lists them all, separated by spaces.
                                string message = "Active Hours saved to registry: ";
                                foreach (var activeHour in activeHours)
                                {
                                    message += $"<{activeHour}> ";
                                }
                                Logging.Write(EtwLogger.Level.Informational, message);

                                //Just in case they have never set prior to Autonomic Service available.
                                RegistryAccess.SetValue("HibernateIdleOvertime", Constants.HibernateIdleOvertime, Microsoft.Win32.RegistryValueKind.DWord);
                                // These two values are written only on a sufficient run, together
                                // with the saved active hours.
                                RegistryAccess.SetValue("PromoteHibernateLength", Constants.PromoteHibernateLength, Microsoft.Win32.RegistryValueKind.DWord);
                            }
                        }
                    }
                    catch
                    {
                        // A later step may throw after isSufficient was set; the run has still failed.
                        isSufficient = false;
                        // The rethrow reaches the outer catch, which returns 3, and the cleanup of
                        // old interval files is skipped for this run.
                        throw;
                    }
                    finally
                    {
                        // Written on every run, so a failed or insufficient run clears the flag in the
                        // registry.
                        RegistryAccess.SetValue("IsPresenceDataSufficient", isSufficient ? 1 : 0, Microsoft.Win32.RegistryValueKind.DWord);
                    }
                    // Runs only when the analysis block finished without throwing, sufficient or
                    // not.
                    CleanupAwayIntervalsXml(Constants.DataRetentionDays);
                }
                else if (0 == string.Compare(argsList[0], "printTimezoneHistory", true))
                {
                    // A null path makes PrintTimeZoneHistory read the live System log instead of a
                    // log file.
                    string path = argsList.Count >= 2 ? argsList[1] : null;
                    AutoWakeBuilder.PrintTimeZoneHistory(path);
                }
                else
                {
                    // An unrecognized command prints a message and returns 2 without touching any
                    // files.
                    Console.WriteLine("Unknown option.");
                    return 2;
                }

                return 0;
            }
            catch (Exception e)
            {
                // Only the message is logged, not the stack trace, and the process exits with code
                // 3.
                Logging.Write(EtwLogger.Level.Error, "Exception caught: {0}", e.Message);
                return 3;
            }
        }

        /// <summary>
        /// Converts every daily ETL not yet extracted. Returns true when any day already has, or
        /// now gets, an extracted file; a day whose conversion fails is skipped.
        /// </summary>
        static bool ExtractAllDatesEtls()
        {
            bool hasSuccess = false;
            foreach (FileInfo info in EtlConverter.EnumerateEtlsPerDate())
            {
                // A day that already has an extracted file counts as a success and is not
                // converted again.
                if (PresenceAnalyzer.HasExtractedXml(info))
                {
                    hasSuccess = true;
                    continue;
                }

                // Declared outside the try so that the finally block can delete the temporary XML
                // whatever happens.
                string tmpXmlPath = null;
                try
                {
                    EtlConverter converter = new EtlConverter(info.FullName);
                    tmpXmlPath = converter.ConvertToXml();
                    var analyzer = new PresenceAnalyzer(tmpXmlPath);
                    // Only a trace with a non-100 interval is written out and counted; a trace
                    // without one is dropped without error and leaves hasSuccess unchanged.
                    if (analyzer.presenceInfo.HasNon100Interval)
                    {
                        // Written to the program data folder, the same folder that
                        // CleanupAwayIntervalsXml scans.
                        string output = analyzer.ExtractToShortXml(Constants.MyProgramDataFolder);
                        Logging.Write(EtwLogger.Level.Informational, "Generated {0}.", output);
                        hasSuccess = true;
                    }
                }
                catch (Exception e)
                {
                    Logging.Write(EtwLogger.Level.Verbose, "Exception occurred in generating xml from etl: {0}", e.Message);
                    // Skips to the next day; the finally block still runs first and removes any
                    // temporary XML.
                    continue;
                }
                finally
                {
                    // The temporary XML is removed on success and on failure; a null path simply
                    // fails File.Exists.
                    if (File.Exists(tmpXmlPath)) { File.Delete(tmpXmlPath); }
                }
            }

            // False when no day could be extracted, which makes the daily run skip the analysis.
            return hasSuccess;
        }

        /// <summary>
        /// Compares file names as strings against a cut-off name of the same date format, so files
        /// older than the retention period sort lower and are deleted.
        /// </summary>
        static void CleanupAwayIntervalsXml(int retentionDays)
        {
            // DateTime.Now is read inside the filter, so the cut-off name is rebuilt for each
            // file. With a retention of N days, a file stamped even one second before now minus N
            // days sorts lower than the cut-off name and is deleted; a file stamped at or after it
            // is kept.
            DirectoryInfo directory = new DirectoryInfo(Constants.MyProgramDataFolder);
            foreach (FileInfo file in
                directory.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern)
                         .Where(f => String.Compare(f.Name,
                                                     $"AwayIntervals-{DateTime.Now.AddDays(-1 * retentionDays).ToString("yyyy-MM-dd-HH-mm-ss")}.xml") < 0))
            {
                try
                {
                    // Deletion errors are swallowed, so one locked file neither stops the others
                    // nor fails the daily run.
                    file.Delete();
                }
                catch (Exception)
                {
                }
            }
        }

        static void ShowHelp()
        {
            // The verbatim interpolated string inserts the folder and pattern constants, so the
            // help text follows their values at run time.
            Console.WriteLine(
$@"Usage: UserPresenceAnalyzer.exe <options> <filepath>
Options:
<-w> subcommand
        If you add -w option prior to the print commands, the AutoWake workaround will be applied to the result.
export <EtlFilePath>    
        Exports ETL to an XML into { Constants.MyTempFolder }.
        Default target is the latest { Constants.UserTraceSearchPattern }.etl under C:\Windows\System32\SleepStudy.
        This may need admin privilege.
extract <XmlFilePath>    
        Extracts events with Task 24 from the XML, and output to AwayIntervals-yyyy-mm-dd-HH-MM-SS.xml.
        Default target is { Constants.UserTraceSearchPattern }.xml named with the newest date under { Constants.MyTempFolder }.
printIntervals <XmlFilePath>
        Prints all intervals in the XML.
        Default target is { Constants.AwayIntervalsXmlSearchPattern } named with the newest date under { Constants.MyProgramDataFolder }.
printAnalysis <XmlFilePath>
        Prints analysis of SmartUserPresence data from the XML.
        Default target is { Constants.AwayIntervalsXmlSearchPattern } named with the newest date under { Constants.MyProgramDataFolder }.
printAdjustedXml <XmlFilePath>
        Prints all intervals in the XML, which has the normalized format to be passed to the UI.
        Default target is { Path.Combine(Constants.MyProgramDataFolder, Constants.PresenceInfoXml) }.
dailyAnalysis
        Exports the latest ETL to an XML, extracts it to an XML only with the event, 
        then analyze it to active hours and write it to the registry.
        This would require admin or the service privilege.
printTimezoneHistory <EventLogPath>
        Prints Timezone history on the system, or of a System Event Log file (evtx).");
        }
    }
}
