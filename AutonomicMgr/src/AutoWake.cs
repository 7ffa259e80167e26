using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Xml;
using EventLogger.Net;


namespace AutonomicMgr
{
    /// <summary>
    /// One recorded automatic wake-up, persisted in AutoWakes.xml through DataContractSerializer;
    /// AffectsPresence is only meaningful once HasConfirmed is true.
    /// </summary>
    [DataContract]
    internal class AutoWake
    {
        [DataMember]
        public DateTimeOffset EventTime { get; set; }
        [DataMember]
        public bool AffectsPresence { get; set; }
        [DataMember]
        public bool HasConfirmed { get; set; }

        public override string ToString()
        {
            // Invariant culture keeps the weekday abbreviation the same whatever the machine's
            // locale.
            return string.Format("Time: {0}, AffectsPresence: {1}, HasConfirmed: {2}", EventTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture), AffectsPresence, HasConfirmed);
        }
    }

    internal static class AutoWakeXml
    {
        /// <summary>
        /// Resolved once per process; every read and write of the wake history goes through this
        /// path.
        /// </summary>
        private static readonly string xmlPath = Path.Combine(Constants.MyProgramDataFolder, Constants.AutoWakesXml);

        public static void BuildAndSave()
        {
            // Gets auto wake times on which the PC did not go to sleep but woke up by, for example, incoming mails (not by timer wake).
            var autoWakeTimes = AutoWakeBuilder.GetAutoWakeEventTimes();

            // Reads pre-saved list of AutoWakes. Remove those older than the retention period.
            // A history that exists but cannot be read throws here, so it is not overwritten below.
            var prevAutoWakes = ReadFromXml(true).Where(a => a.EventTime.LocalDateTime > DateTime.Now.AddDays(-1 * Constants.DataRetentionDays)).ToList();

            // The earliest unconfirmed AutoWake date.
            var earliestAutoWakeDate = prevAutoWakes.Any(p => !p.HasConfirmed) ?
                prevAutoWakes.Where(p => !p.HasConfirmed).Min(p => p.EventTime.LocalDateTime) :
                DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime);

            // Four more days back from the old AutoWake in order to make up for past Away Intervals.
            earliestAutoWakeDate = earliestAutoWakeDate.AddDays(-4);
            // Only AwayIntervals files named after this date are loaded, so the window here bounds
            // how many analyzers are parsed.
            var analyzers = GetAnalyzers(earliestAutoWakeDate);

            var saveAutoWakes = new List<AutoWake>();

            // Confirmed entries are copied unchanged; unconfirmed ones are judged again with the
            // newer presence data.
            foreach (var a in prevAutoWakes)
            {
                if (a.HasConfirmed)
                {
                    saveAutoWakes.Add(new AutoWake { EventTime = a.EventTime, AffectsPresence = a.AffectsPresence, HasConfirmed = true });
                }
                else
                {
                    // To avoid the leak of presenceInfo on the day before 30days.
                    if (a.EventTime.LocalDateTime >= DateTime.Today.AddDays(-1 * Constants.PresenceInfoLifetime))
                        saveAutoWakes.Add(JudgeAutoWakeAffected(analyzers, a.EventTime));
                }
            }

            // New AutoWakes should be acquired from the latest acquired AutoWake
            var newAutoWakeTimes = prevAutoWakes.Any() ? autoWakeTimes.Where(a => a > prevAutoWakes.Max(p => p.EventTime)) : autoWakeTimes;

            // Only times strictly after the newest stored event are added, so a wake already in
            // the history is never appended twice.
            foreach (var newAutoWake in newAutoWakeTimes)
            {
                saveAutoWakes.Add(JudgeAutoWakeAffected(analyzers, newAutoWake));
            }

            // An empty result never overwrites the file, so the existing history survives a run
            // that finds nothing.
            if (saveAutoWakes.Any())
                SaveToXml(saveAutoWakes);
        }

        /// <summary>
        /// Any failure, including a missing file on first run, yields an empty sequence instead of
        /// throwing, unless throwIfUnreadable is set and the file exists.
        /// </summary>
        public static IEnumerable<AutoWake> ReadFromXml(bool throwIfUnreadable = false)
        {
            try
            {
                using (XmlReader r = XmlReader.Create(xmlPath))
                {
                    // A root that is not an AutoWake array makes the cast give null, which callers
                    // would then enumerate.
                    return new DataContractSerializer(typeof(AutoWake[])).ReadObject(r) as AutoWake[];
                }
            }
            catch (Exception e) when (!throwIfUnreadable || !File.Exists(xmlPath))
            {
                Logging.Write(EtwLogger.Level.Warning, "Exception occurred in reading AutoWakes.xml: {0}", e.Message);
                return Enumerable.Empty<AutoWake>();
            }
        }

        /// <summary>
        /// The file is rewritten as a whole each time; entries not passed in are dropped from the
        /// history.
        /// </summary>
        private static void SaveToXml(IEnumerable<AutoWake> autoWakes)
        {
            XmlWriterSettings xws = new XmlWriterSettings
            {
                Encoding = System.Text.Encoding.UTF8,
                Indent = true
            };

            using (XmlWriter w = XmlWriter.Create(xmlPath, xws))
            {
                // The contract is built from the runtime type, so the root element name depends on
                // the collection type passed in.
                new DataContractSerializer(autoWakes.GetType()).WriteObject(w, autoWakes);
                Logging.Write(EtwLogger.Level.Informational, "Saved Auto Wake XML.");
            }
        }

        /// <summary>
        /// Compares the confidence at the wake time in the last analyzer from the four days before
        /// the wake with the last one from one to seven days after it.
        /// </summary>
        private static AutoWake JudgeAutoWakeAffected(IEnumerable<PresenceAnalyzer> analyzers, DateTimeOffset autoWakeTime)
        {
            var affectsPresence = false;
            var hasConfirmed = false;

            // Both windows are exclusive; with analyzers sorted by name, LastOrDefault picks the
            // newest file in each window.
            var targetAnalyzerBefore = analyzers.LastOrDefault(a => autoWakeTime.LocalDateTime.AddDays(-4) < a.presenceInfo.EventTime && a.presenceInfo.EventTime < autoWakeTime.LocalDateTime);
            var targetAnalyzerAfter = analyzers.LastOrDefault(a => autoWakeTime.LocalDateTime.AddDays(1) < a.presenceInfo.EventTime && a.presenceInfo.EventTime < autoWakeTime.LocalDateTime.AddDays(7));

            if (targetAnalyzerBefore != null && targetAnalyzerAfter != null)
            {
                // The opportunity with high probability of presence and the opportunity with low probability of presence.
                var probAfter = targetAnalyzerAfter.presenceInfo.GetConfidence(autoWakeTime.DateTime);
                // Both analyzers are queried with the same wake time, so the difference measures
                // how much the prediction changed across the wake.
                var probBefore = targetAnalyzerBefore.presenceInfo.GetConfidence(autoWakeTime.DateTime);
                
                // A drop of 25 or more, or a confidence of zero afterwards, counts as distortion;
                // for example 70 before and 40 after gives 30, which is flagged.
                if (probBefore - probAfter >= 25 || probAfter == 0)
                {
                    Logging.Write(EtwLogger.Level.Warning, "Affects presence. Event time: {0}", autoWakeTime.DateTime.ToString("yyyy-MM-dd (ddd) HH:mm:ss", CultureInfo.InvariantCulture));
                    affectsPresence = true;
                    hasConfirmed = true;
                }
            }

            // No possibility of updating presenceInfo from now
            if (!hasConfirmed && analyzers.Any(a => autoWakeTime.LocalDateTime.AddDays(7) < a.presenceInfo.EventTime))
            {
                // Once an analyzer newer than seven days after the wake exists, later runs cannot
                // change the judgement, so the entry is frozen as not affecting presence.
                hasConfirmed = true;
            }

            return new AutoWake
            {
                EventTime = autoWakeTime,
                AffectsPresence = affectsPresence,
                HasConfirmed = hasConfirmed
            };
        }

        /// <summary>
        /// Ordinal comparison of names works because the timestamp in the name is fixed-width and
        /// sortable, so "greater" means "later than fromDate".
        /// </summary>
        private static IEnumerable<PresenceAnalyzer> GetAnalyzers(DateTime fromDate)
        {
            var dir = new DirectoryInfo(Constants.MyProgramDataFolder);
            var analyzers = new List<PresenceAnalyzer>();

            // The ascending order is what makes LastOrDefault in JudgeAutoWakeAffected return the
            // newest match.
            foreach (var xmlFile in dir.EnumerateFiles(Constants.AwayIntervalsXmlSearchPattern).Where(f => String.Compare(f.Name, $"AwayIntervals-{fromDate.ToString("yyyy-MM-dd-HH-mm-ss")}.xml") > 0).OrderBy(f => f.Name))
            {
                // Files that fail to load, for example ones without Task 24 events, are silently
                // skipped.
                try
                {
                    analyzers.Add(new PresenceAnalyzer(xmlFile.FullName));
                }
                catch (Exception)
                {
                }
            }

            return analyzers;
        }
    }
}
