using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace GARRETRA.EC.Utilities
{
    public static class UtilityFunctions
    {
        // major.minor[.maintenance][letter level][P...], for example "9.04.01M3P062415".
        private static readonly Regex s_VersionPattern = new Regex(@"^\s*(\d+)\.(\d+)(?:\.\d+)?(?:([A-Za-z])(\d+))?", RegexOptions.CultureInvariant);

        /// <summary>
        /// Splits a workspace server's long version string: "9.04.01M3P062415" gives MajorMinor
        /// 9.4, TSLetter 'M' and TSLevel 3. Parts the string lacks (or a string that is no
        /// version) stay 0.
        /// </summary>
        public static VersionInfo ParseGarretraVersionInfo(string longVersion)
        {
            var info = new VersionInfo();
            Match match = s_VersionPattern.Match(longVersion ?? string.Empty);
            if (!match.Success)
                return info;
            info.MajorMinor = double.Parse(match.Groups[1].Value + "." + int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
            if (match.Groups[3].Success)
            {
                info.TSLetter = char.ToUpperInvariant(match.Groups[3].Value[0]);
                info.TSLevel = int.Parse(match.Groups[4].Value, CultureInfo.InvariantCulture);
            }
            return info;
        }

        /// <summary>
        /// A quoted literal of a value: "O'Hara" with ' gives 'O''Hara'.
        /// </summary>
        public static string QuoteString(string value, char quote)
        {
            string q = quote.ToString();
            return q + value.Replace(q, q + q) + q;
        }

        /// <summary>
        /// The parts of a workspace server's long version string.
        /// </summary>
        public sealed class VersionInfo
        {
            public double MajorMinor { get; internal set; }
            public char TSLetter { get; internal set; }
            public int TSLevel { get; internal set; }
        }
    }
}
