using System;
using System.IO;
using System.Reflection;
using log4net.Appender;
using log4net.Config;
using log4net.Layout;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Sets up log4net for the library, once: from a config file beside the assembly
    /// (GARRETRA.EC.Directory.log4net.config) when there is one, else a file appender writing to
    /// Directory.log in the session's temp folder.
    /// </summary>
    public static class CompassFileAppender
    {
        private static readonly object s_Sync = new object();
        private static bool s_fInitialized;

        public static void InitLog4Net()
        {
            lock (s_Sync)
            {
                if (s_fInitialized)
                    return;
                s_fInitialized = true;

                Assembly assembly = typeof(CompassFileAppender).Assembly;
                string configFile = Path.Combine(Path.GetDirectoryName(assembly.Location),
                    assembly.GetName().Name + ".log4net.config");
                if (File.Exists(configFile))
                {
                    XmlConfigurator.Configure(new FileInfo(configFile));
                    return;
                }

                PatternLayout layout = new PatternLayout("%date [%thread] %-5level %logger - %message%newline");
                layout.ActivateOptions();
                FileAppender appender = new FileAppender();
                appender.File = Path.Combine(Util.CurrentSession.TempFolderPath, "Directory.log");
                appender.AppendToFile = true;
                appender.Layout = layout;
                appender.ActivateOptions();
                BasicConfigurator.Configure(appender);
            }
        }
    }
}
