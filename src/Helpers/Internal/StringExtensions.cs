/*
 * Lenient string conversions and suffix trimming. Each parser returns a default instead of
 * throwing on empty or malformed input. Time values are read from colon-separated parts, suffixes
 * are removed ignoring case, and any string can be hashed to a Guid that is the same each time.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Brivenia.Optimizely.Helpers.Internal
{
    public static class StringExtensions
    {
        /// <summary>     
        ///     Parse a string to int - returns a default value if string could not be parsed
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defaultValue"></param>
        /// <returns></returns>
        public static int ToInt(this string value, int defaultValue = 0)
        {
            // Null, non-numeric or out-of-range text gives defaultValue, so "42" gives 42 while
            // "4.2" gives 0.
            return int.TryParse(value, out var intValue) ? intValue : defaultValue;
        }

        /// <summary>     
        /// Parses a hour/time string to double - returns a default value if string could not be parsed
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defaultHours"></param>
        /// <returns></returns>
        public static double ToHours(this string value, double defaultHours = 24)
        {
            if (string.IsNullOrEmpty(value) || !value.Contains(":"))
                return defaultHours;

            var arr = value.Split(':');

            // The colon check guarantees two parts, and only the first two are read, so "1:30:45"
            // still gives 1.5 and ":" gives the default.
            if (!int.TryParse(arr[0], out var hours) || !int.TryParse(arr[1], out var minutes))
                return defaultHours;

            // Example: "2:45" gives 2 + 45/60.0 = 2.75. Minutes are not capped, so "1:90" gives
            // 2.5.
            return hours + (minutes / 60.0);
        }

        /// <summary>     
        /// Parses a hour/time string to TimeSpan - returns a default value if string could not be parsed
        /// </summary>
        /// <param name="value"></param>
        /// <param name="defaultSeconds"></param>
        /// <returns></returns>
        public static TimeSpan ToTimespan(this string value, int defaultSeconds = 600)//default = 10 min = 600
        {
            var defaultTimeSpan = new TimeSpan(0, 0, defaultSeconds); //10 min

            if (string.IsNullOrEmpty(value) || !value.Contains(":"))
                return defaultTimeSpan;

            var arr = value.Split(':');

            if (arr.Length == 3)
            {
                if (!int.TryParse(arr[0], out var hours) ||
                    !int.TryParse(arr[1], out var minutes) ||
                    !int.TryParse(arr[2], out var seconds))
                    return defaultTimeSpan;

                // Fields are not range-checked, so the constructor carries overflow: "0:90:0"
                // becomes 1 h 30 min, and totals beyond TimeSpan's range throw
                // ArgumentOutOfRangeException.
                return new TimeSpan(hours, minutes, seconds);
            }

            // Two parts mean minutes:seconds, unlike ToHours, so "01:30" is 90 seconds. Three
            // parts mean hours:minutes:seconds, and any other count gives the default.
            if (arr.Length == 2)
            {
                if (!int.TryParse(arr[0], out var minutes) || !int.TryParse(arr[1], out var seconds))
                    return defaultTimeSpan;

                return new TimeSpan(0, minutes, seconds);
            }

            return defaultTimeSpan;
        }

        /// <summary>
        ///     Trims a string from the end.
        /// </summary>
        /// <param name="value"></param>
        /// <param name="stringTriming"></param>
        /// <returns></returns>
        public static string TrimEnd(this string value, string stringTriming)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Returns early when the suffix occurs nowhere; passing this check also guarantees the
            // value is at least as long as the suffix used by Substring below.
            if (!value.ToLower().Contains(stringTriming.ToLower()))
            {
                return value;
            }

            do
            {
                // Strips the suffix again and again while the value ends with it, ignoring case,
                // so "reportPDFpdf" with "pdf" becomes "report". The loop stops as soon as the end
                // differs.
                if (value.Substring(value.Length - stringTriming.Length, stringTriming.Length).Equals(stringTriming, StringComparison.OrdinalIgnoreCase))
                {
                    value = value.Substring(0, value.Length - stringTriming.Length);
                }
                else
                {
                    break;
                }
            }
            while (value.ToLower().Contains(stringTriming.ToLower()));

            return value;
        }

        public static string TrimEnd(this string value, string[] arrayStringTriming)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Each suffix is trimmed once, in array order, so order matters: "a.min.js" with
            // [".js", ".min"] gives "a", but with [".min", ".js"] gives "a.min".
            foreach (var trim in arrayStringTriming)
            {
                value = value.TrimEnd(trim);
            }

            return value;
        }

        /// <summary>
        ///     Hashes a string to a Guid (MD5)
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static Guid ToGuid(this string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return Guid.Empty;
            }

            // The 16 MD5 bytes become 32 lowercase hex characters, a form Guid.Parse accepts, so
            // equal strings always give the same Guid.
            var strBuild = new StringBuilder();
            using (var md5Hash = MD5.Create())
            {
                var data = md5Hash.ComputeHash(Encoding.UTF8.GetBytes(value));
                foreach (var byteValue in data)
                {
                    strBuild.Append(byteValue.ToString("x2"));
                }
            }

            return Guid.Parse(strBuild.ToString());
        }

        public static bool StringToBoolean(string str, bool bDefault)
        {
            var strFalse = new List<string>
            {
                "0",
                "off",
                "no"
            };
            if (string.IsNullOrEmpty(str))
            {
                return bDefault;
            }

            // Matching ignores case, so "OFF" and "No" also give false.
            if (strFalse.Contains(str, StringComparer.InvariantCultureIgnoreCase))
            {
                return false;
            }

            // Text bool.TryParse cannot read, such as "yes", "1" or "abc", counts as true.
            if (!bool.TryParse(str, out var residual))
            {
                residual = true;
            }

            return residual;
        }
    }
}
