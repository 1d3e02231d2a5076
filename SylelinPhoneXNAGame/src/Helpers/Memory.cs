/*
 * Formats the app's current and peak memory usage as one text line for display. Both values are
 * read from the device's extended properties.
 */
using Microsoft.Phone.Info;
using System;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class Memory
    {
        public static string MemoryString()
        {
            // Each value comes back as an object, so it is turned into text and parsed to a double
            // before formatting.
            double currentMemoryUsage = double.Parse((DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage")).ToString());

            double peakMemoryUsage = double.Parse(DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage").ToString());

            // The "#,###" format groups thousands, so 12345678 becomes "12,345,678", and a zero
            // value prints as empty text.
            return "USED : " + currentMemoryUsage.ToString("#,###") + " // PEAK : " + peakMemoryUsage.ToString("#,###");
        }

        public static void DumpMemory()
        {
            var currentMemoryUsage = double.Parse(DeviceExtendedProperties.GetValue("ApplicationCurrentMemoryUsage").ToString());
            var peakMemoryUsage = double.Parse(DeviceExtendedProperties.GetValue("ApplicationPeakMemoryUsage").ToString());
        }
    }
}
