/*
 * Converts between numbers, dates and their text forms. Numbers shown to users are parsed and
 * formatted with the number format that CultureUtility returns for an optional web, while integers
 * use the invariant culture. Percent helpers scale by 100 on the way in and out, and the Try
 * methods turn parse failures into a false result. Date parsing accepts DateTime values, or text
 * in SharePoint's XML date format or any form DateTime.TryParse accepts.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.SharePoint;
using Microsoft.SharePoint.Utilities;

namespace Jaldevex.Common
{
    public static class ConvertUtility
    {
        public static double ConvertClientTextToDouble(string text)
        {
            return ConvertClientTextToDouble(null, text);
        }

        public static double ConvertClientTextToDouble(SPWeb web, string text)
        {
            // Whether to divide by 100 is decided by the text itself: only a trailing percent sign
            // makes it a percentage.
            return ConvertClientTextToDouble(web, text, IsInPercentageFormat(text));
        }

        public static double ConvertClientTextToDouble(string text, bool percentage)
        {
            return ConvertClientTextToDouble(null, text, percentage);
        }

        public static double ConvertClientTextToDouble(SPWeb web, string text, bool percentage)
        {
            // For a percentage, a trailing % is stripped before parsing: "12.5%" becomes 12.5 and
            // then 0.125. With percentage true and no sign, "12.5" also gives 0.125.
            if (percentage && !string.IsNullOrEmpty(text) && text.EndsWith("%", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1);
            }

            // double.Parse throws on null, or on text that does not fit the number format.
            double val = double.Parse(text, CultureUtility.GetCurrentNumberFormatInfo(web));

            if (percentage)
            {
                val /= 100;
            }

            return val;
        }

        public static string ConvertDoubleToClientText(double value)
        {
            return ConvertDoubleToClientText((SPWeb)null, value);
        }

        public static string ConvertDoubleToClientText(SPWeb web, double value)
        {
            return value.ToString(CultureUtility.GetCurrentNumberFormatInfo(web));
        }

        public static string ConvertDoubleToClientText(double value, string format)
        {
            return ConvertDoubleToClientText((SPWeb)null, value, format);
        }

        public static string ConvertDoubleToClientText(SPWeb web, double value, string format)
        {
            NumberFormatInfo numberFormat = CultureUtility.GetCurrentNumberFormatInfo(web);
            if (string.IsNullOrEmpty(format))
            {
                return value.ToString(numberFormat);
            }

            return value.ToString(format, numberFormat);
        }

        public static string ConvertIntegerToString(int value)
		{
			return value.ToString(CultureInfo.InvariantCulture);
		}
		
		public static string ConvertPercentToClientText(double value)
        {
            return ConvertPercentToClientText(null, value);
        }

        public static string ConvertPercentToClientText(SPWeb web, double value)
        {
            // The inverse of percent parsing, without the sign: 0.125 becomes the text for 12.5.
            return ConvertDoubleToClientText(web, value * 100);
        }

        public static double ConvertPercentToDouble(string percentText)
        {
            return ConvertPercentToDouble(null, percentText);
        }

        public static double ConvertPercentToDouble(SPWeb web, string percentText)
        {
            return ConvertClientTextToDouble(web, percentText, true);
        }

		public static int ConvertStringToInteger(string value, int defValue)
		{
			int intResult;
			int result = defValue;

			// NumberStyles.Number allows signs, spaces and thousands separators, so with the
			// invariant culture "1,000" gives 1000. Null, empty or unparseable text returns
			// defValue.
			if (!string.IsNullOrEmpty(value) &&
				int.TryParse(value, NumberStyles.Number, CultureInfo.InvariantCulture, out intResult)
				)
			{
				result = intResult;
			}

			return result;
		}

        public static DateTime ConvertToDateTime(object datetime, DateTime defValue)
        {
            DateTime value;

            if (!TryDateTimeParse(datetime, out value))
            {
                value = defValue;
            }

            return value;
        }

        public static bool IsGuid(string strId)
        {
            if (string.IsNullOrEmpty(strId))
            {
                return false;
            }

            // After trimming, text shorter than 32 characters can never match any accepted form.
            strId = strId.Trim();

            if (strId.Length < 32)
            {
                return false;
            }

            // Without an x, the text must be 32 hex digits, either plain or hyphenated 8-4-4-4-12;
            // the hyphenated form may be wrapped in parentheses or braces.
            if (!strId.Contains("x") && !strId.Contains("X"))
            {
                //xxxxxxxx-xxxx-xxxx-xxxx-xxxxxxxxxxxx
                return Regex.IsMatch(strId, "^([a-fA-F\\d]{8}-([a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}|\\([a-fA-F\\d]{8}-([a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}\\)|\\{[a-fA-F\\d]{8}-([a-fA-F\\d]{4}-){3}[a-fA-F\\d]{12}\\}|[a-fA-F\\d]{32})$", RegexOptions.Compiled);
            }
            else
            {
                // With an x, spaces are dropped and the braced hex-literal form is expected: 0x
                // with 8 hex digits, two 0x groups of 4, then a braced list of eight 0x bytes.
                strId = strId.Replace(" ", "");
                return Regex.IsMatch(strId, @"^\{0[x|X][a-fA-F\d]{8},(0[x|X][a-fA-F\d]{4},){2}\{(0[x|X][a-fA-F\d]{2},){7}0[x|X][a-fA-F\d]{2}\}\}$", RegexOptions.Compiled);
            }
        }

        public static bool IsInPercentageFormat(string text)
        {
            return !string.IsNullOrEmpty(text) && text.EndsWith("%", StringComparison.Ordinal);
        }

        public static bool TryConvertClientTextToDouble(string text, out double val)
        {
            return TryConvertClientTextToDouble(null, text, out val);
        }

        public static bool TryConvertClientTextToDouble(SPWeb web, string text, out double val)
        {
            // NaN marks failure. Any exception leaves it in place, and text that itself parses to
            // NaN is reported as a failure too.
            val = double.NaN;

            try
            {
                val = ConvertClientTextToDouble(web, text);
            }
            catch { }

            return !double.IsNaN(val);
        }
		
		public static bool TryDateTimeParse(object datetime, out DateTime value)
        {
            bool isOk = false;

            value = DateTime.MinValue;

            // Null gives false, with value left at DateTime.MinValue.
            if (null != datetime)
            {
                if (datetime is DateTime)
                {
                    value = (DateTime)datetime;
                    return true;
                }

                if (datetime is DateTime?)
                {
                    DateTime? date = (DateTime?)datetime;

                    if (date.HasValue)
                    {
                        value = date.Value;
                        isOk = true;
                    }

                    return isOk;
                }
				
                const string sPrefix = "datetime;#";

                string strDate = datetime.ToString();

                // The prefix is removed only when it starts the text.
                if (!string.IsNullOrEmpty(strDate) && 0 == strDate.IndexOf(sPrefix))
                {
                    strDate = strDate.Substring(sPrefix.Length);
                }

                try
                {
                    // SharePoint's XML date format is tried first. If that throws,
                    // DateTime.TryParse with the current culture gets the same text.
                    value = SPUtility.CreateSystemDateTimeFromXmlDataDateTimeFormat(strDate);
                    isOk = true;
                }
                catch { }

                if (!isOk)
                {
                    if (DateTime.TryParse(strDate, out value))
                    {
                        isOk = true;
                    }
                }
            }

            return isOk;
        }
    }
}
