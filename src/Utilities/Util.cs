using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Helpers the model shares: naming rules of its collections and public types, keys, threads.
    /// </summary>
    public static class Util
    {
        private static readonly Session s_CurrentSession = new Session();
        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        // The public types the model's OMBase classes are made with, to their class. Library is
        // the metadata library class Broker populates from metadata (OMLibrary shares its type).
        private static readonly Dictionary<string, string> s_ClassNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Folder", "OMFolder" },
            { "Table", "OMDataset" },
            { "Document", "OMFile" },
            { "Project.EG", "EGProject" },
            { "InformationMap.Relational", "InformationMap" },
            { "Cube", "OMCube" },
            { "Library", "Library" },
            { "Report", "Report" },
            { "BIReport", "BIReport" },
            { "StMReport", "StMReport" },
            { "StoredProcess", "StoredProcess" },
            { "Dashboard", "Dashboard" },
            { "Indicator", "Indicator" },
            { "Prompt", "Prompt" },
            { "PromptGroup", "PromptGroup" },
        };

        // Extensions the model's documents are stored with: projects (OMFile's example) and
        // reports (BIReport's default extension).
        private static readonly Dictionary<string, string> s_ExtPublicTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { ".egp", "Project.EG" },
            { ".spk2", "BIReport" },
        };

        public static Session CurrentSession
        {
            get { return s_CurrentSession; }
        }

        /// <summary>
        /// Warns, with the caller's stack, when a call that blocks on a server runs on a thread
        /// that must not block: a host's user-interface thread, known by its single-threaded
        /// apartment and the synchronization context its message loop installs.
        /// </summary>
        public static void CheckThread()
        {
            Thread thread = Thread.CurrentThread;
            SynchronizationContext context = SynchronizationContext.Current;
            if (thread.GetApartmentState() == ApartmentState.STA && context != null && context.GetType() != typeof(SynchronizationContext))
                s_Logger.WarnFormat("A blocking server call runs on the user-interface thread {0} ({1}):\r\n{2}",
                    thread.ManagedThreadId, context.GetType().Name, new System.Diagnostics.StackTrace(1));
        }

        /// <summary>
        /// A random key of letters and digits, fit for a file name or (after a letter) a libref:
        /// lower-case letters when fLowerCase is set, else upper-case.
        /// </summary>
        public static string GetUniqueKey(int length, bool fLowerCase)
        {
            string chars = fLowerCase ? "abcdefghijklmnopqrstuvwxyz0123456789" : "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            byte[] random = new byte[length];
            using (var rng = new RNGCryptoServiceProvider())
                rng.GetBytes(random);
            var key = new StringBuilder(length);
            foreach (byte b in random)
                key.Append(chars[b % chars.Length]);
            return key.ToString();
        }

        /// <summary>
        /// The name of the collection property that holds a model class's items, as Base.FullName
        /// writes it and Broker.GetObject walks it: OMFolder gives OMFolders, Library gives
        /// Libraries, StoredProcess gives StoredProcesses.
        /// </summary>
        public static string ClassNameToCollectionName(string className)
        {
            if (className.EndsWith("s", StringComparison.Ordinal))
                return className + "es";
            if (className.EndsWith("y", StringComparison.Ordinal) && className.Length > 1 && "aeiou".IndexOf(className[className.Length - 2]) < 0)
                return className.Substring(0, className.Length - 1) + "ies";
            return className + "s";
        }

        /// <summary>
        /// The model class of a public type that the model's classes hand to OMBase (Table gives
        /// OMDataset); a type the model has no class for is returned as it is, so a walk by it
        /// finds nothing.
        /// </summary>
        public static string PublicTypeToClassName(string publicType)
        {
            string className;
            return s_ClassNames.TryGetValue(publicType, out className) ? className : publicType;
        }

        /// <summary>
        /// The public type of a document stored with a file extension (".egp" gives Project.EG);
        /// any other extension, or none, is a plain Document.
        /// </summary>
        public static string ExtToPublicType(string ext)
        {
            string publicType;
            return s_ExtPublicTypes.TryGetValue(ext ?? string.Empty, out publicType) ? publicType : "Document";
        }

        /// <summary>
        /// Puts a login into a folder root: %USERID% and %PASSWORD% (any case) become the user id
        /// and password, or the default pair where the login has none.
        /// </summary>
        public static void WildcardSubstitute(StringBuilder sb, string userid, string password, string defaultUserid, string defaultPassword)
        {
            string user = string.IsNullOrEmpty(userid) ? defaultUserid ?? string.Empty : userid;
            string pass = string.IsNullOrEmpty(password) ? defaultPassword ?? string.Empty : password;
            string text = Regex.Replace(sb.ToString(), "%USERID%", m => user, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, "%PASSWORD%", m => pass, RegexOptions.IgnoreCase);
            sb.Length = 0;
            sb.Append(text);
        }

        public static bool IsOneOf<T>(T value, params T[] candidates)
        {
            return Array.IndexOf(candidates, value) >= 0;
        }

        /// <summary>
        /// The running session's own resources.
        /// </summary>
        public sealed class Session
        {
            private string m_TempFolderPath;

            /// <summary>
            /// This session's own folder under the system temp folder, created on first use.
            /// </summary>
            public string TempFolderPath
            {
                get
                {
                    lock (this)
                    {
                        if (m_TempFolderPath == null)
                        {
                            string path = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                                "GARRETRA.EC.Directory", System.Diagnostics.Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
                            System.IO.Directory.CreateDirectory(path);
                            m_TempFolderPath = path;
                        }
                        return m_TempFolderPath;
                    }
                }
            }
        }
    }
}
