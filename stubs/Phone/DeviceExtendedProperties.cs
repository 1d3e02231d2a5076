// Stand-in for the phone's Microsoft.Phone.Info.DeviceExtendedProperties: answers the two
// memory figures the code asks for from this process.
using System;
using System.Diagnostics;

namespace Microsoft.Phone.Info
{
    public static class DeviceExtendedProperties
    {
        public static object GetValue(string propertyName)
        {
            using (Process process = Process.GetCurrentProcess())
            {
                switch (propertyName)
                {
                    case "ApplicationCurrentMemoryUsage": return process.WorkingSet64;
                    case "ApplicationPeakMemoryUsage": return process.PeakWorkingSet64;
                }
            }
            throw new ArgumentOutOfRangeException("propertyName", propertyName);
        }
    }
}
