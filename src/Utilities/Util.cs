using System;
using System.Text;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Helpers the model shares: naming rules of its collections and public types, keys, threads.
    /// </summary>
    public static class Util
    {
        private static readonly Session s_CurrentSession = new Session();

        public static Session CurrentSession
        {
            get { return s_CurrentSession; }
        }

        public static void CheckThread()
        {
            throw new NotImplementedException("issue 3: Util.CheckThread");
        }

        public static string GetUniqueKey(int length, bool flag)
        {
            throw new NotImplementedException("issue 3: Util.GetUniqueKey");
        }

        public static string ClassNameToCollectionName(string className)
        {
            throw new NotImplementedException("issue 3: Util.ClassNameToCollectionName");
        }

        public static string PublicTypeToClassName(string publicType)
        {
            throw new NotImplementedException("issue 3: Util.PublicTypeToClassName");
        }

        public static string ExtToPublicType(string ext)
        {
            throw new NotImplementedException("issue 3: Util.ExtToPublicType");
        }

        public static void WildcardSubstitute(StringBuilder sb, string userid, string password, string a, string b)
        {
            throw new NotImplementedException("issue 3: Util.WildcardSubstitute");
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
