/*
 * Writes one named value under the Autonomic key in HKLM, creating the key when absent.
 */
using Microsoft.Win32;

namespace AutonomicMgr
{
    static class RegistryAccess
    {
        public static void SetValue(string name, object value, RegistryValueKind valueKind)
        {
            // Registry32 selects the 32-bit view, so 64-bit Windows stores it under WOW6432Node.
            using (RegistryKey hklmBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            using (RegistryKey regAutonomic = hklmBase?.CreateSubKey(Constants.AutonomicRegKey))
            {
                if (regAutonomic == null) { return; }
                regAutonomic.SetValue(name, value, valueKind);
            }
        }
    }
}
