using System;
using System.IO;
using System.Text;

namespace Tests
{
    /// <summary>
    /// Points settings of SystemSettings at test values until disposed:
    /// <c>using (TestSettings.Point("Directory.ContentService", "DAV")) { ... }</c>. It writes a
    /// temp settings file (holding the keys of a file already pointed at, then these) and sets
    /// GARRETRA_EC_DIRECTORY_SETTINGS to it in this process; Dispose restores the variable and
    /// deletes the file.
    /// </summary>
    public sealed class TestSettings : IDisposable
    {
        private const string c_Variable = "GARRETRA_EC_DIRECTORY_SETTINGS";
        private readonly string m_Previous;
        private readonly string m_File;

        private TestSettings(string[] keyValuePairs)
        {
            if (keyValuePairs.Length % 2 != 0)
                throw new ArgumentException("Give keys and values in pairs.", "keyValuePairs");
            m_Previous = Environment.GetEnvironmentVariable(c_Variable);
            var text = new StringBuilder();
            if (!string.IsNullOrEmpty(m_Previous) && File.Exists(m_Previous))
                text.AppendLine(File.ReadAllText(m_Previous));
            for (int i = 0; i < keyValuePairs.Length; i += 2)
                text.AppendFormat("{0}={1}", keyValuePairs[i], keyValuePairs[i + 1]).AppendLine();
            m_File = Path.Combine(Path.GetTempPath(), "TestSettings-" + Guid.NewGuid().ToString("N") + ".settings");
            File.WriteAllText(m_File, text.ToString());
            Environment.SetEnvironmentVariable(c_Variable, m_File);
        }

        public static IDisposable Point(string key, string value)
        {
            return new TestSettings(new[] { key, value });
        }

        public static IDisposable Point(params string[] keyValuePairs)
        {
            return new TestSettings(keyValuePairs);
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(c_Variable, m_Previous);
            File.Delete(m_File);
        }
    }
}
