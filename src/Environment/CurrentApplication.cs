using System;
using System.IO;

namespace GARRETRA.EC.Environment
{
    /// <summary>
    /// Facts about the running application.
    /// </summary>
    public static class CurrentApplication
    {
        /// <summary>
        /// The folder the application's parts share their data in (saved searches, for example),
        /// under the user's application data; created on first use.
        /// </summary>
        public static string SharedDataFolder
        {
            get
            {
                string path = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
                    "GARRETRA.EC", "SharedData");
                System.IO.Directory.CreateDirectory(path);
                return path;
            }
        }
    }
}
