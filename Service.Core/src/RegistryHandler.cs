/*
 * Reads and writes string values under this application's key in the current user's registry hive,
 * creating the key when it is missing.
 */
using System;

using Microsoft.Win32;

namespace Service.Core
{
    class RegistryHandler
    {         
        const string AppName = "PDFSign-CS-FM";

        /// <summary>
        /// A missing, blank or non-string value returns defaultValue.ToString().
        /// </summary>
        public static string GetValue(string name, object defaultValue)
        {
            string val = String.Empty;

            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(@"Software\Sample Vendor\" + AppName))
            {
                if (Key != null)
                {
                    val = Key.GetValue(name, defaultValue) as string;
                }
            }

            if (string.IsNullOrWhiteSpace(val))
            {
                val = defaultValue.ToString();
            }

            return val;
        }
        
        public static void SetValue(string name, string value)
        {
            using (RegistryKey Key = Registry.CurrentUser.CreateSubKey(@"Software\Sample Vendor\" + AppName))
            {
                Key.SetValue(name, value);
            }
        }
    }
}
