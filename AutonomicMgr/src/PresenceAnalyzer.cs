using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Microsoft.Win32;

namespace AutonomicMgr
{
    /// <summary>
    /// This class serves as a converter from raw Presence logs to active hours
    /// By technical design, the output XPath from tracerpt.exe can be customized with some limitations:
    /// * Limitation 1: Only one element can be added.
    /// </summary>
    internal class PresenceAnalyzer
    {
        public PresenceInfo presenceInfo { get; set; }
        private XDocument presenceDoc;
        
        public FileInfo TargetXml { get; }

        /// <summary>
        /// Generates PresenceAnalyzer object with automatic XML search.
        /// </summary>
        public PresenceAnalyzer()
        {
            var dir = new DirectoryInfo(Constants.MyProgramDataFolder);

            // PresenceInfo XML matching XML-name pattern.
            // If there are any XMLs, choose the last one.
            TargetXml = dir.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern).OrderByDescending(f => f.Name).First();

            BuildDocAndEvents();
        }

        /// <summary>
        /// Generates PresenceAnalyzer object with a given XML.
        /// </summary>
        /// <param name="xmlToExamine">A path to presence info containing XML.</param>
        public PresenceAnalyzer(string xmlToExamine)
        {
            var fullPathXmlToExamine = Path.GetFullPath(xmlToExamine);

            if (!File.Exists(fullPathXmlToExamine))
            {
                throw new FileNotFoundException(string.Format("File {0} does not exist.", fullPathXmlToExamine));
            }

            TargetXml = new FileInfo(fullPathXmlToExamine);

            BuildDocAndEvents();
        }

        private void BuildDocAndEvents()
        {
            // Keeps only the last Task 24 event; the remaining document is what ExtractToShortXml
            // saves.
            Console.WriteLine("File: {0}", TargetXml.FullName);

            // Load the input XML.
            presenceDoc = XDocument.Load(TargetXml.FullName);

            // Examine all events.
            var eventsDesc = presenceDoc?.Root?.Elements();
            // Only the events of Task 24 are of interest here,
            // so all other events are removed.
            eventsDesc?.Where(x => (int?)x?.Element(Constants.XmlNs + "System")?.Element(Constants.XmlNs + "Task") != 24).Remove();

            if (eventsDesc == null || eventsDesc.Any() != true)
            {
                throw new Exception("No event found. Aborted.");
            }

            Console.WriteLine("{0} event(s) found.", eventsDesc.Count());

            // All events but the last one are removed.
            eventsDesc.Take(eventsDesc.Count() - 1)?.Remove();

            // The remaining event is the latest Event in the ETL.
            presenceInfo = new PresenceInfo(eventsDesc.First());
        }

        /// <summary>
        /// Extracts PresenceInfo from ETL converted XML into the program's data folder.
        /// </summary>
        /// <returns>The newly generated XML filename for PresenceInfo.</returns>
        public string ExtractToShortXml()
        {
            return ExtractToShortXml(Constants.MyProgramDataFolder);
        }

        /// <summary>
        /// Extracts PresenceInfo from ETL converted XML.
        /// </summary>
        /// <param name="outputDir">A directory for the new short XML.</param>
        /// <returns>The newly generated XML filename for PresenceInfo.</returns>
        public string ExtractToShortXml(string outputDir)
        {
            // Swapping the prefix keeps the timestamp, giving the AwayIntervals-*.xml name that
            // GetAnalyzers and HasExtractedXml look for.
            var shortData = TargetXml.Name.Replace("user-not-present-trace", "AwayIntervals");
            var targetFilename = Path.Combine(Path.GetFullPath(outputDir), shortData);

            presenceDoc.Save(targetFilename);

            return shortData;
        }

        /// <summary>
        /// Determine whether the given ETL file has extracted XML data.
        /// </summary>
        /// <param name="etl">etl file for checking.</param>
        /// <returns>A boolean value indecating whether the extraction has already been done.</returns>
        public static bool HasExtractedXml(FileInfo etl)
        {
            // Must produce the same name as ExtractToShortXml, or already processed traces would
            // be converted again.
            var xmlName = Regex.Replace(etl.Name, @"user-not-present-trace-(.*)\.etl", "AwayIntervals-$1.xml");
            return File.Exists(Path.Combine(Constants.MyProgramDataFolder, xmlName));
        }

        public IEnumerable<SimpleInterval> PredictActiveHours()
        {
            // Without frequent intervals no prediction is made, even if occasional intervals
            // exist.
            var freqPresenceIntervals = presenceInfo.GetFrequents();
            if (!freqPresenceIntervals.Any())
            {
                return Enumerable.Empty<SimpleInterval>();
            }

            // Retrieve occasional intervals prior to grouping intervals and expanding Awake Hours.
            var occPresenceIntervals = presenceInfo.GetOccasionals();

            // Frequent AH and occasional AH are grouped to each interval group.
            var groupedFreqAHs = TimeTools.GroupExtendedIntervals(freqPresenceIntervals);
            var groupedOccAHs = TimeTools.GroupExtendedIntervals(occPresenceIntervals);

            // Connect presence intervals which adjacent two intervals have the edge which is the edge of Week
            var expandedAHs = TimeTools.ConnectAdjacentAhs(groupedFreqAHs, groupedOccAHs);

            // Remove gaps in AwakeHours. Sometimes there could be resume holes in occasional intervals
            // and they cannot be extended with regular expansion, since it can be a holiday or having been on
            // a business trip etc...

            expandedAHs = TimeTools.ExpandAhsWithMargin(expandedAHs, groupedOccAHs, Constants.PreActiveMarginMinutes, true);
            // Pre-margin expansion runs first, then the post margin, both bounded by the
            // occasional groups.
            expandedAHs = TimeTools.ExpandAhsWithMargin(expandedAHs, groupedOccAHs, Constants.PostActiveMarginMinutes, false);

            // Connect payload.
            var joinedAHs = TimeTools.JoinAhs(expandedAHs);

            // Extract intervals when the device will be active or not in future.
            var weekAHs = TimeTools.TakeCurrentWeekAhs(joinedAHs);

            return weekAHs;
        }

        /// <summary>
        /// Updates Registries for Active Hours. 
        /// </summary>
        /// <param name="activeHours"></param>
        /// The updated Awake Hours values are put into registries as follows:
        /// * SmartActiveHours in MultiString value.
        /// * LastUpdate in String value.
        public void SaveActiveHours(IEnumerable<SimpleInterval> activeHours)
        {
            if (!IsActiveHoursValid(activeHours))
            {
                return;
            }

            var actHrsStrList = new List<string>();
            foreach (var ah in activeHours)
            {
                // The d.hh:mm form keeps the day index, so 1.09:00-1.18:00 means Monday 09:00 to
                // 18:00.
                actHrsStrList.Add(string.Format("{0}-{1}", ah.Start.ToString(@"d\.hh\:mm"), ah.End.ToString(@"d\.hh\:mm")));
            }

            // Awake Hours are saved to registry.
            RegistryAccess.SetValue("SmartActiveHours", actHrsStrList.ToArray(), RegistryValueKind.MultiString);
            // LastUpdate is written only when the intervals pass validation.
            RegistryAccess.SetValue("LastUpdate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), RegistryValueKind.String);
        }

        /// <summary>
        /// Start must lie in [0, 7) days and End in (0, 8) days, so an interval may run past the
        /// end of the week by up to a day, but an empty set is rejected.
        /// </summary>
        private bool IsActiveHoursValid(IEnumerable<SimpleInterval> activeHours)
        {
            return
                activeHours.Any() &&
                activeHours.All(ah => ah.Start < ah.End) &&
                activeHours.All(ah => TimeSpan.FromDays(0d) <= ah.Start && ah.Start < TimeSpan.FromDays(7d)) &&
                activeHours.All(ah => TimeSpan.FromDays(0d) < ah.End && ah.End < TimeSpan.FromDays(8d));
        }
    }
}
