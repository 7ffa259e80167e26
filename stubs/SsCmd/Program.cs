// Stand-in for SsCmd.exe, the command tool of the feature's service; a host program. It keeps the
// service's state as DWORD values of HKLM\SOFTWARE\SsCmd: without that key the service is not
// running and every verb exits -2.
using Microsoft.Win32;

class Program
{
    static int Main(string[] args)
    {
        using (RegistryKey service = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SsCmd", true))
        {
            if (service == null)
            {
                return -2;
            }

            switch (args[0])
            {
                case "IsEnabled":
                    return Flag(service, "Enabled");
                case "HasEnabledByAuto":
                    return Flag(service, "EnabledByAuto");
                case "IsLastWakeManual":
                    return Flag(service, "LastWakeManual");
                case "EnableWithPreset":
                    service.SetValue("Enabled", 1);
                    service.SetValue("EnabledByAuto", 1);
                    return 0;
                default:
                    return -1;
            }
        }
    }

    static int Flag(RegistryKey service, string name)
    {
        return (int)service.GetValue(name, 0) == 1 ? 1 : 0;
    }
}
