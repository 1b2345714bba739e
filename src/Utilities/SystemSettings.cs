using System;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// The settings of this library, read from a plain settings file beside the assembly.
    /// </summary>
    public static class SystemSettings
    {
        public static string ValidVarNameOptionOnServer { get; set; }
        public static string ValidMemNameOptionOnServer { get; set; }

        public static string Get(string key)
        {
            throw new NotImplementedException("issue 3: SystemSettings.Get");
        }
    }
}
