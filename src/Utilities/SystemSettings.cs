using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// The settings of this library: plain "key=value" lines ('#' starts a comment line) read from
    /// GARRETRA.EC.Directory.settings beside the assembly; when the environment variable
    /// GARRETRA_EC_DIRECTORY_SETTINGS names a file, its keys override the shipped ones. Every Get
    /// reads the files again, so a changed file or variable counts at once. A "%Name%" in a value
    /// is replaced by the environment variable Name, or else by the special folder Name (for
    /// example %LocalApplicationData%).
    /// </summary>
    public static class SystemSettings
    {
        internal const string c_FileName = "GARRETRA.EC.Directory.settings";
        internal const string c_OverrideVariable = "GARRETRA_EC_DIRECTORY_SETTINGS";

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// The VALIDVARNAME option the workspace found on the server when the setting was SERVER.
        /// </summary>
        public static string ValidVarNameOptionOnServer { get; set; }

        /// <summary>
        /// The VALIDMEMNAME option the workspace found on the server when the setting was SERVER.
        /// </summary>
        public static string ValidMemNameOptionOnServer { get; set; }

        /// <summary>
        /// The value of a setting, or null when no file names the key.
        /// </summary>
        public static string Get(string key)
        {
            string value = null;
            string shipped = Path.Combine(Path.GetDirectoryName(typeof(SystemSettings).Assembly.Location), c_FileName);
            string pointed = System.Environment.GetEnvironmentVariable(c_OverrideVariable);
            foreach (string file in new string[] { shipped, pointed })
            {
                string found;
                if (!string.IsNullOrEmpty(file) && System.IO.File.Exists(file) && Read(file).TryGetValue(key, out found))
                    value = found;
            }
            return value == null ? null : Regex.Replace(value, "%([^%]+)%", Expand);
        }

        private static Dictionary<string, string> Read(string file)
        {
            var settings = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string rawLine in System.IO.File.ReadAllLines(file))
            {
                string line = rawLine.Trim();
                int index = line.IndexOf('=');
                if (line.Length == 0 || line.StartsWith("#", StringComparison.Ordinal))
                    continue;
                if (index <= 0)
                {
                    s_Logger.WarnFormat("Ignoring line \"{0}\" of settings file {1}: no key=value.", line, file);
                    continue;
                }
                settings[line.Substring(0, index).Trim()] = line.Substring(index + 1).Trim();
            }
            return settings;
        }

        private static string Expand(Match match)
        {
            string name = match.Groups[1].Value;
            string value = System.Environment.GetEnvironmentVariable(name);
            System.Environment.SpecialFolder folder;
            if (value == null && Enum.TryParse(name, true, out folder))
                value = System.Environment.GetFolderPath(folder);
            return value ?? match.Value;
        }
    }
}
