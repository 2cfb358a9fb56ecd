using System;
using System.Security;
using System.Runtime.InteropServices;
using Torritix.Services.PHome.Log;
using System.Collections.Generic;

namespace Torritix.Services.PHome.Common
{
    /// <summary>
    /// Plugin Extension class.
    /// </summary>
    public static class PluginExtension
    {

        /// <summary> 
        /// List of SupportedCultures for Phone Home
        /// </summary>
        private static readonly List<string> SupportedCultures = new List<string> { "en-US", "de-DE", "es-ES", "fr-FR", "ja-JP", "zh-CN" };

        /// <summary>
        /// Public extension method to create a secure string.
        /// </summary>
        /// <param name="str">string object</param>
        /// <returns>A SecureString object</returns>
        public static SecureString CreateSecureString(this string str)
        {
            // A null string throws when the foreach starts. An empty string gives an empty
            // SecureString. The result is not made read-only, and the caller owns it and must
            // dispose it.
            SecureString secureString = new SecureString();

            foreach (char ch in str)
                secureString.AppendChar(ch);

            return secureString;
        }

        /// <summary>
        /// Public extension method to convert a secure string to a clear text.
        /// </summary>
        /// <param name="secString">SecureString object</param>
        /// <returns>A string value</returns>
        public static string ConvertSecureStringToString(this SecureString secString)
        {
            // The secret is copied into an unmanaged BSTR, and ZeroFreeBSTR wipes and frees that
            // copy. The managed string that is returned stays in memory uncleared until it is
            // collected.
            IntPtr valueStringPointer = Marshal.SecureStringToBSTR(secString);
            string clearText = Marshal.PtrToStringBSTR(valueStringPointer);
            Marshal.ZeroFreeBSTR(valueStringPointer);

            return clearText;
        }

        /// <summary>
        /// Extension method which checks file has supported culture and returns CultureInfo.
        /// </summary>
        /// <param name="cultureInfo">Client culture</param>
        /// <returns>en-US if it's not a supported language.</returns>
        public static System.Globalization.CultureInfo GetCultureForDateFormatting(this System.Globalization.CultureInfo cultureInfo)
        {
            // The match is exact and case-sensitive. "en-GB", neutral "en" and the invariant
            // culture, whose Name is empty, all fall back to en-US.
            if (string.IsNullOrEmpty(cultureInfo.Name)
                || !SupportedCultures.Contains(cultureInfo.Name))
            {
                // Each call builds a new specific culture, so date patterns are fully defined for
                // formatting.
                return System.Globalization.CultureInfo.CreateSpecificCulture("en-US");
            }

            // Supported cultures are returned as the same instance that was passed in.
            return cultureInfo;
        }
    }
}
