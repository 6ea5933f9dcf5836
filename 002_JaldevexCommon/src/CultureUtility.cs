/*
 * Reads SharePoint regional settings from a given web, or else from the current request context,
 * and turns them into a .NET number format or into the DateOptions used for date handling. The
 * DateOptions overloads funnel into one builder. It formats each setting as invariant text and
 * leaves out first-day-of-week and the time-zone offset when those are negative.
 */
using System;
using System.Globalization;

using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Jaldevex.Common
{
    public static class CultureUtility
    {
        public static NumberFormatInfo GetCurrentNumberFormatInfo()
        {
            return GetCurrentNumberFormatInfo(null);
        }

        public static NumberFormatInfo GetCurrentNumberFormatInfo(SPWeb web)
        {
            SPRegionalSettings regionalSettings = GetCurrentRegionalSettings(web);

            // With no web and no SPContext the result is null; otherwise the number format comes
            // from the cached culture for the settings' locale ID.
            if (null == regionalSettings) return null;

            return CultureInfo.GetCultureInfo((int)regionalSettings.LocaleId).NumberFormat;
        }

        public static SPRegionalSettings GetCurrentRegionalSettings()
        {
            SPContext context = SPContext.Current;

            if (context != null)
            {
                return context.RegionalSettings;
            }

            return null;
        }

        public static SPRegionalSettings GetCurrentRegionalSettings(SPWeb web)
        {
            if (web != null)
            {
                return web.RegionalSettings;
            }

            return GetCurrentRegionalSettings();
        }

        public static DateOptions GetDateOptionsFromRegionalSettings(SPRegionalSettings regionalSettings)
        {
            // The null argument binds to the string overload, so selectedDate is null and the
            // calendar type comes from the settings.
            return GetDateOptionsFromRegionalSettings(regionalSettings, null);
        }

        public static DateOptions GetDateOptionsFromRegionalSettings(SPRegionalSettings regionalSettings, SPCalendarType calendarType)
        {
            // WorkDays becomes a string of binary digits; for example, 62 gives "111110".
            return GetDateOptionsFromRegionalSettings(regionalSettings, null,
                Convert.ToString(regionalSettings.WorkDays, 2), calendarType);
        }

        public static DateOptions GetDateOptionsFromRegionalSettings(SPRegionalSettings regionalSettings, string selectedDate)
        {
            return GetDateOptionsFromRegionalSettings(regionalSettings, selectedDate,
                Convert.ToString(regionalSettings.WorkDays, 2), (SPCalendarType)regionalSettings.CalendarType);
        }

        public static DateOptions GetDateOptionsFromRegionalSettings(SPRegionalSettings regionalSettings, string selectedDate,
            string workDays, SPCalendarType calendarType)
        {

            return new DateOptions(regionalSettings.LocaleId.ToString(CultureInfo.InvariantCulture), 
                        calendarType, 
                        workDays,
                        (regionalSettings.FirstDayOfWeek >= 0) ? regionalSettings.FirstDayOfWeek.ToString(CultureInfo.InvariantCulture) : null,
                        regionalSettings.AdjustHijriDays.ToString(CultureInfo.InvariantCulture),
                        (regionalSettings.TimeZone.ID >= 0) ? GetTimeSpanFromTimeZone(regionalSettings.TimeZone).ToString() : null,
                        selectedDate);
        }

        private static TimeSpan GetTimeSpanFromTimeZone(SPTimeZone timeZone)
        {
            DateTime utcnow = DateTime.UtcNow;
            // The offset is local time minus UTC at this moment, so it follows daylight saving. A
            // zone two hours ahead yields "02:00:00", and one five hours behind yields
            // "-05:00:00".
            return timeZone.UTCToLocalTime(utcnow).Subtract(utcnow);
        }



    }
}
