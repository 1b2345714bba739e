using System;

namespace GARRETRA.EC.Utilities
{
    public static class UtilityFunctions
    {
        public static VersionInfo ParseGarretraVersionInfo(string longVersion)
        {
            throw new NotImplementedException("issue 3: UtilityFunctions.ParseGarretraVersionInfo");
        }

        public static string QuoteString(string value, char quote)
        {
            throw new NotImplementedException("issue 3: UtilityFunctions.QuoteString");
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
