using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace AutonomicMgr
{
    /// <summary>
    /// Converter class for ETL to XML. (with the tracerpt.exe in the machine)
    /// </summary>
    internal class EtlConverter
    {
        // Dependency on Windows 10 features.
        private static readonly string sleepStudyDirPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Sysnative\SleepStudy");
        /// <summary>
        /// Sysnative only resolves inside a 32-bit process on 64-bit Windows, which is why the
        /// constructor rejects 64-bit processes there.
        /// </summary>
        private static readonly string tracerptPath = Environment.ExpandEnvironmentVariables(@"%SystemRoot%\Sysnative\tracerpt.exe");

        // Initial target
        private readonly FileInfo targetEtl;

        /// <summary>
        /// Generates etl objects.
        /// </summary>
        /// <param name="etlToExamine">An etl path to acquire Away Intervals. SleepStudy dir will be searched if not privided.</param>
        public EtlConverter(string etlToExamine = null)
        {
            // A 64-bit process on Windows would not see the Sysnative alias, so the paths above
            // would fail.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT && Environment.Is64BitProcess)
            {
                throw new Exception("Please build this as a 32bit app.");
            }

            if (string.IsNullOrEmpty(etlToExamine))
            {
                var sleepStudyDir = new DirectoryInfo(sleepStudyDirPath);

                try
                {
                    // Acquire file info of the latest file matching [user-not-present-trace-*.etl]
                    targetEtl = sleepStudyDir.EnumerateFiles($"{Constants.UserTraceSearchPattern}.etl").OrderByDescending(f => f.LastWriteTime).First();
                    Console.WriteLine($"The latest etl: {targetEtl}");
                }
                catch (Exception e)
                {
                    // Any failure here is reported as a likely permission problem, including the
                    // case of no matching file.
                    throw new Exception("Please run this app as Administrator (or possibly etl file not found).\n" + e.Message);
                }
            }
            else
            {
                targetEtl = new FileInfo(etlToExamine);

                if (!targetEtl.Exists)
                {
                    throw new FileNotFoundException(string.Format("File {0} does not exist.", targetEtl.FullName));
                }
            }
        }

        /// <summary>
        /// Convert ETL to XML. Default output: [LocalAppData]\Lenovo\SmartStandby as a temporary file.
        /// </summary>
        /// <returns>The path of the newly made XML file.</returns>
        public string ConvertToXml()
        {
            return ConvertToXml(Constants.MyTempFolder);
        }

        public string ConvertToXml(string outputDir)
        {
            // As the app is 32bit, it cannot find the 64bit tracerpt.
            var my64OutputDir = Regex.Replace(outputDir, "System32", "Sysnative", RegexOptions.IgnoreCase);
            var targetDir = new DirectoryInfo(my64OutputDir);

            // Get temp dir ready.
            try
            {
                targetDir.Create();
            }
            catch (UnauthorizedAccessException e)
            {
                throw new Exception("Could not access the target directory.\n" + e.Message);
            }

            // Temp xml file name
            var tempXmlFile = string.Format(@"{0}\{1}.xml", targetDir.FullName, Path.GetFileNameWithoutExtension(targetEtl.Name));

            using (var p = Process.Start(new ProcessStartInfo
            {
                FileName = tracerptPath,
                Arguments = string.Format("\"{0}\" -o \"{1}\" -y", targetEtl.FullName.Replace("Sysnative", "System32"), tempXmlFile.Replace("Sysnative", "System32")),
                WindowStyle = ProcessWindowStyle.Hidden,
                UseShellExecute = false
            }))
            {
                if (p == null)
                {
                    // System error?
                    throw new Exception("Could not launch tracerpt.");
                }

                // Blocks until conversion finishes; there is no timeout.
                p.WaitForExit();

                if (p.ExitCode != 0)
                {
                    throw new Exception($"tracerpt returned an error: {p.ExitCode}");
                }

                return tempXmlFile;
            }
        }

        public static IEnumerable<FileInfo> EnumerateEtlsPerDate()
        {
            var sleepStudyDir = new DirectoryInfo(sleepStudyDirPath);
            var etlFiles = new List<FileInfo>();
            try
            {
                etlFiles = sleepStudyDir.EnumerateFiles($"{Constants.UserTraceSearchPattern}.etl").OrderBy(f => f.Name).ToList();
            }
            catch (Exception e)
            {
                throw new Exception("Please run this app as Administrator.\n" + e.Message);
            }

            // #num/#num/#num is BaseTime, and the date part is possible to consider this program should analyze a pair of etl and xml.
            foreach (var etlFile in etlFiles)
            {
                // The name is cut after the date to build a pattern for every trace of that same
                // day; the descending sort puts the newest one first.
                var newestOfDate = sleepStudyDir.EnumerateFiles(Regex.Replace(etlFile.Name, @"(user-not-present-trace-\d{4}-[01]\d-[0-3]\d).*\.etl", "$1-*.etl")).OrderByDescending(f => f.Name).FirstOrDefault();
                // Examination if there is no file more newly saved on the same date.
                if (etlFile.Name == newestOfDate.Name)
                    yield return etlFile;
            }
        }
    }
}
