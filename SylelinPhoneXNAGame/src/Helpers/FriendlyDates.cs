using System;

namespace Sylelin.Phone.XNA.Game.Helpers
{
    public class FriendlyDates
    {
        /// <summary>
        /// How long ago the date was, in the largest whole unit: "just now" under a minute, then
        /// "1 minute ago", "5 hours ago", "yesterday", "3 days ago", "2 months ago" (30 days),
        /// "1 year ago" (365 days). A date in the future counts as "just now".
        /// </summary>
        public static string FriendlyElapsed(DateTime date)
        {
            TimeSpan elapsed = DateTime.Now - date;
            if (elapsed.TotalMinutes < 1)
                return "just now";
            if (elapsed.TotalHours < 1)
                return Ago((int)elapsed.TotalMinutes, "minute");
            if (elapsed.TotalDays < 1)
                return Ago((int)elapsed.TotalHours, "hour");
            if (elapsed.TotalDays < 2)
                return "yesterday";
            if (elapsed.TotalDays < 30)
                return Ago((int)elapsed.TotalDays, "day");
            if (elapsed.TotalDays < 365)
                return Ago((int)elapsed.TotalDays / 30, "month");
            return Ago((int)elapsed.TotalDays / 365, "year");
        }

        private static string Ago(int count, string unit)
        {
            if (count == 1)
                return "1 " + unit + " ago";
            return count + " " + unit + "s ago";
        }
    }
}
