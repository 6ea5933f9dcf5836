using System;
using System.Collections;
using System.Globalization;
using System.Text;

namespace Jaldevex.Common.Common
{
    public class JavaScriptSerializer
    {
        public static string Serialize(object value)
        {
            string json = "";
            if (value == null) return "null";
            if (value is bool)
                return value.Equals(true) ? "true" : "false";

            if (value is IList)
            {
                json += "[";
                IList list = (IList)value;
                for (int i = 0; i < list.Count; i++)
                {
                    object val = list[i];
                    if (i != 0)
                    {
                        json += ",";
                    }
                    json += Serialize(val);
                }
                return json + "]";
            }

            if ((value is Int32) || (value is UInt32))
                return value.ToString();

            if (value is DateTime)
            {
                DateTime dt = (DateTime)value;
                // JavaScript counts months from zero, hence Month-1: month 3, day 5, 14:07 gives
                // new Date(year,2,5,14,7). Seconds and milliseconds are dropped, and no time zone
                // is passed.
                return String.Format(@"new Date({0},{1},{2},{3},{4})", dt.Year, dt.Month-1, dt.Day, dt.Hour, dt.Minute);
            }

            if (value != null)
            {
                string quoted = JavaScriptString.QuoteString(value.ToString());
                json = String.Format("'{0}'", quoted);
            }

            return json;
        }

        #region Nested type: JavaScriptString

        /// <summary>
        /// Converts a string to something javascript friendly.
        /// </summary>
        public static class JavaScriptString
        {
            public static void AppendCharAsUnicode(StringBuilder builder, Char c)
            {
                builder.Append(@"\u");
                builder.AppendFormat(CultureInfo.InvariantCulture, "{0:x4}", (int)c);
            }

            /// <summary>
            /// Converts a string to something javascript friendly.
            /// </summary>
            /// <param name="value">The string to convert to oneliner string.</param>
            public static string QuoteString(string value)
            {
                StringBuilder builder = null;
                if (string.IsNullOrEmpty(value))
                {
                    return string.Empty;
                }
                int startIndex = 0;
                int count = 0;
                // Plain characters are not copied one at a time. startIndex and count mark the
                // current run, which is flushed into the builder just before each escaped
                // character and once more after the loop.
                for (int i = 0; i < value.Length; i++)
                {
                    var c = value[i];
                    if ((((c == '\r') || (c == '\t')) || ((c == '"') || (c == '\'')))
                        || (((c == '<') || (c == '>')) || ((c == '\\') || (c == '\n')))
                        || ((((c == '\b') || (c == '\f')) || (c < ' '))))
                    {
                        // The builder is created only once a character needs escaping, so a string
                        // with none comes back at the end as the same instance.
                        if (builder == null)
                        {
#pragma warning disable 618
                            builder = new StringBuilder(value.Length + 5);
#pragma warning restore 618
                        }
                        if (count > 0)
                        {
                            builder.Append(value, startIndex, count);
                        }
                        startIndex = i + 1;
                        count = 0;
                    }
                    // Runs for every character. Plain ones only lengthen the run, and every case
                    // that appends runs after the check above has created the builder.
                    switch (c)
                    {
                        case '\b':
                            builder.Append(@"\b");
                            break;

                        case '\t':
                            builder.Append(@"\t");
                            break;

                        case '\n':
                            builder.Append(@"\n");
                            break;

                        case '\f':
                            builder.Append(@"\f");
                            break;

                        case '\r':
                            builder.Append(@"\r");
                            break;

                        case '"':
                            builder.Append("\\\"");
                            break;

                        case '\\':
                            builder.Append(@"\\");
                            break;

                        case '<':
                        case '>':
                        case '\'':
                            AppendCharAsUnicode(builder, c);
                            break;

                        default:
                            if (c < ' ')
                            {
                                AppendCharAsUnicode(builder, c);
                            }
                            else
                            {
                                count++;
                            }
                            break;
                    }
                }
                if (builder == null)
                {
                    return value;
                }
                if (count > 0)
                {
                    builder.Append(value, startIndex, count);
                }
                return builder.ToString();
            }

            public static string QuoteString(string value, bool addQuotes)
            {
                string ret = QuoteString(value);
                if (addQuotes)
                {
                    // Wraps the result in double quotes; because both quote characters are
                    // escaped, the result fits either quoting style.
                    ret = "\"" + ret + "\"";
                }
                return ret;
            }
        }

        #endregion
    }
}
