/*
 * Parses setting strings into typed values, returning the supplied fallback when the input is
 * blank or cannot be parsed.
 */
using System;
using System.Globalization;

namespace Service.Core
{
    public static class TypeConverter
    {        
        internal static DateTime ToDateTime(string str, DateTime dValue)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                try
                {
                    // Parses with the invariant culture; a failed parse keeps dValue.
                    dValue = Convert.ToDateTime(str, CultureInfo.InvariantCulture);
                }
                catch { }
            }

            return dValue;
        }

        /// <summary>
        /// Example: "12" gives 12, while "abc" or a value past the int range gives iValue.
        /// </summary>
        internal static int ToInt(string str, int iValue)
        {
            int val;
            if (!string.IsNullOrWhiteSpace(str) && int.TryParse(str, out val))
            {
                iValue = val;
            }
            
            return iValue;
        }

        public static bool ToBool(string str, bool bValue)
        {
            if (!string.IsNullOrWhiteSpace(str))
            {
                try
                {
                    // Accepts only "true" or "false", ignoring case; anything else keeps bValue.
                    bValue = Convert.ToBoolean(str);
                }
                catch { }
            }

            return bValue;
        }
    }
}
