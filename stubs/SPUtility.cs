// Stand-in for SharePoint's SPUtility: the server's time and a time span in words.
using System;

namespace Microsoft.SharePoint.Utilities
{
    public static class SPUtility
    {
        public static DateTime GetServerNow(SPWeb web)
        {
            // Gives UTC and ignores the web; SharePoint gives the time in the web's regional time
            // zone.
            return DateTime.UtcNow;
        }

        public static string TimeDeltaAsString(DateTime time1, DateTime time2)
        {
            TimeSpan delta = time2 - time1;
            if (delta.TotalMinutes < 1) return "A few seconds ago";
            if (delta.TotalHours < 1) return Ago(delta.Minutes, "minute");
            if (delta.TotalDays < 1) return Ago(delta.Hours, "hour");
            return Ago(delta.Days, "day");
        }

        static string Ago(int count, string unit)
        {
            return count + " " + unit + (count == 1 ? "" : "s") + " ago";
        }
    }
}
