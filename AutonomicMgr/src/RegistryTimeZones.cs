/*
 * Loads the time-zone subkeys under HKLM's Time Zones key once, in the constructor, keeping each
 * key name with its trimmed daylight and standard display names. Lookups then resolve a hint
 * string to a key name, ignoring case, and the list can be printed as a table. When the key cannot
 * be opened the list stays empty, so every lookup returns null.
 */
using System;
using System.Collections.Generic;

namespace AutonomicMgr
{
    class RegistryTimeZoneData
    {
        public string Id { get; }
        public string DaylightName { get; }
        public string StandardName { get; }

        public RegistryTimeZoneData(string id, string dlt, string std)
        {
            Id = id;
            DaylightName = dlt;
            StandardName = std;
        }
    }

    public class RegistryTimeZones
    {
        /// <summary>
        /// Filled only by the constructor, in subkey enumeration order, which is the order
        /// FindTimeZoneId tries its matches.
        /// </summary>
        private List<RegistryTimeZoneData> timeZones = new List<RegistryTimeZoneData>();

        private string keyNameTimeZones = @"SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\Time Zones";
        public RegistryTimeZones()
        {
            using (Microsoft.Win32.RegistryKey key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyNameTimeZones, false))
            {
                if (key == null)
                {
                    return;
                }
                String[] keyNames = key.GetSubKeyNames();

                for (int iKey = 0; iKey < keyNames.Length; ++iKey)
                {
                    // A subkey that cannot be opened gives null and is skipped, so one bad entry
                    // does not stop the rest from loading.
                    using (Microsoft.Win32.RegistryKey subkey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(keyNameTimeZones + "\\" + keyNames[iKey], false))
                    {
                        if (subkey == null)
                        {
                            continue;
                        }

                        // Trimming keeps stray spaces in the registry values from defeating the
                        // exact comparisons in FindTimeZoneId.
                        string Dlt = subkey.GetValue("Dlt").ToString().Trim();
                        string Std = subkey.GetValue("Std").ToString().Trim();
                        timeZones.Add(new RegistryTimeZoneData(keyNames[iKey], Dlt, Std));

                        subkey.Close();
                    }
                }
                key.Close();
            }
        }

        public String FindTimeZoneId(string hintString)
        {
            String ret = null;
            foreach (RegistryTimeZoneData timeZone in timeZones)
            {
                // Matches the hint against standard name, daylight name or key name, ignoring
                // case, and stops at the first zone that matches; null means nothing matched.
                if (0 == string.Compare(hintString, timeZone.StandardName, true)
                    || 0 == string.Compare(hintString, timeZone.DaylightName, true)
                    || 0 == string.Compare(hintString, timeZone.Id, true))
                {
                    ret = timeZone.Id;
                    break;
                }
            }

            return ret;
        }

        public void PrintTimeZones()
        {
            // The key name is left-aligned in 35 columns so the two name columns line up.
            string format = "{0, -35} {1} ---- {2}\n";
            Console.Write(string.Format(format, "Id", "StandardName", "DaylightName"));
            foreach (RegistryTimeZoneData timeZone in timeZones)
            {
                Console.Write(string.Format(format, timeZone.Id, timeZone.StandardName, timeZone.DaylightName));
            }
        }
    }
}
