// Stand-in for the phone platform's Microsoft.Phone assemblies: Microsoft.Phone.Info.DeviceStatus,
// which DetailedLogger reads for its memory figures, and the namespace Microsoft.Phone.Controls,
// which MessageReceiver names in a using directive only. The figures are this machine's and this
// process's real ones: total memory from /proc/meminfo, the working set and its peak.
namespace Microsoft.Phone.Controls { }

namespace Microsoft.Phone.Info
{
    using System;
    using System.Diagnostics;
    using System.IO;

    internal static class DeviceStatus
    {
        public static long DeviceTotalMemory
        {
            get
            {
                foreach (string line in File.ReadAllLines("/proc/meminfo"))
                {
                    // The line reads "MemTotal:   16384000 kB".
                    string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields[0] == "MemTotal:")
                        return long.Parse(fields[1]) * 1024;
                }
                return 0;
            }
        }

        public static long ApplicationCurrentMemoryUsage
        {
            get { return Process.GetCurrentProcess().WorkingSet64; }
        }

        public static long ApplicationPeakMemoryUsage
        {
            get { return Process.GetCurrentProcess().PeakWorkingSet64; }
        }
    }
}
