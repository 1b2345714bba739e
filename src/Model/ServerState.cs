/*
 * Holds a workspace server's connection status and the facts read from it. Initialize fetches the
 * server's macro values in one call and the ENCODING option in another. It then derives the file
 * system, path delimiter and clock offset from those facts and marks the connection Connected.
 * Disconnect resets both statuses but keeps the facts until the next Initialize. IsConnected
 * follows ConnectStatus only, not GridConnectStatus.
 */
using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Reflection;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// A workspace server's connection and the facts it reports about itself.
    /// </summary>
    public class ServerState : ConnectionState
    {
        // The macro variables in which the workspace server reports its facts.
        private static readonly string[] s_FactNames = new string[]
        {
            "SERVERVERSION", "SERVERVERSIONLONG", "SERVICEPACK", "OSNAME", "OSFAMILY", "OSVERSION",
            "JOBID", "SERVERUSER", "CLIENTUSER", "HOSTNAME", "CPUCOUNT", "MODELNAME", "MODELNUMBER",
            "SERIALNUMBER", "SERVERDATETIME"
        };

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public ServerState()
        {
        }

        public eConnectStatus GridConnectStatus { get; set; }
        public bool IsConnected { get { return ConnectStatus == eConnectStatus.Connected; } }
        public string GARRETRAVersion { get; private set; }
        public string GARRETRAVersionLong { get; private set; }
        public string ServicePackLevel { get; private set; }
        public string Encoding { get; private set; }
        public string OSName { get; private set; }
        public string OSFamily { get; private set; }
        public string OSVersion { get; private set; }
        public string JobOrProcessID { get; private set; }
        public string ServerUserID { get; private set; }
        public string ClientUserID { get; private set; }
        public string DNSName { get; private set; }
        public int CPUCount { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public Server.eFileSystem FileSystem { get; private set; }
        public char PathDelimiter { get; private set; }
        public TimeSpan TimeOffset { get; private set; }

        /// <summary>
        /// Reads the server's facts through a new workspace and marks the connection made.
        /// </summary>
        public void Initialize(GARRETRA.IWorkspace iWS)
        {
            // Until the last step the status is Initialize, so if reading the facts throws,
            // IsConnected stays false.
            ConnectStatus = eConnectStatus.Initialize;
            // Read before the server round trip, so the call's delay counts in the offset;
            // rounding to whole minutes hides delays under half a minute.
            DateTime clientNow = DateTime.Now;
            // A fact the dictionary lacks reads as null: the string properties stay null, while
            // the two parsed facts fall to their defaults.
            StringDictionary facts = GARRETRAWorkspace.GetGARRETRAMacroValues(iWS, s_FactNames);

            GARRETRAVersion = facts["SERVERVERSION"];
            GARRETRAVersionLong = facts["SERVERVERSIONLONG"];
            ServicePackLevel = facts["SERVICEPACK"];
            Encoding = GARRETRAWorkspace.GetGARRETRASystemOption(iWS, "ENCODING");
            OSName = facts["OSNAME"];
            OSFamily = facts["OSFAMILY"];
            OSVersion = facts["OSVERSION"];
            JobOrProcessID = facts["JOBID"];
            ServerUserID = facts["SERVERUSER"];
            ClientUserID = facts["CLIENTUSER"];
            DNSName = facts["HOSTNAME"];
            int cpus;
            // A missing or non-numeric count gives 1: "8" gives 8, null or "n/a" gives 1.
            CPUCount = int.TryParse(facts["CPUCOUNT"], NumberStyles.Integer, CultureInfo.InvariantCulture, out cpus) ? cpus : 1;
            ModelName = facts["MODELNAME"];
            ModelNumber = facts["MODELNUMBER"];
            SerialNumber = facts["SERIALNUMBER"];

            // The family names the file system: z/OS data sets, Windows drives, else Unix paths.
            string family = (OSFamily ?? string.Empty).Trim();
            // Trimmed and case-blind: " windows " gives Windows, and a null family falls to Unix.
            if (family.Equals("z/OS", StringComparison.OrdinalIgnoreCase))
                FileSystem = Server.eFileSystem.MVS;
            else if (family.Equals("Windows", StringComparison.OrdinalIgnoreCase))
                FileSystem = Server.eFileSystem.Windows;
            else
                FileSystem = Server.eFileSystem.Unix;
            // Only Windows gets a backslash; MVS shares Unix's slash.
            PathDelimiter = (FileSystem == Server.eFileSystem.Windows ? '\\' : '/');

            // The offset moves server times to client times, to the nearest minute.
            DateTime serverNow;
            // Example: client 10:03:20 and server 10:00:00 differ by 3.33 minutes, rounded to 3,
            // so adding the offset to a server time gives client time; an unparsable time gives
            // zero.
            if (DateTime.TryParse(facts["SERVERDATETIME"], CultureInfo.InvariantCulture, DateTimeStyles.None, out serverNow))
                TimeOffset = TimeSpan.FromMinutes(Math.Round((clientNow - serverNow).TotalMinutes));
            else
                TimeOffset = TimeSpan.Zero;

            s_Logger.InfoFormat("Server {0} {1} on {2} ({3}), file system {4}", GARRETRAVersion, OSName, DNSName, OSFamily, FileSystem);
            ConnectStatus = eConnectStatus.Connected;
        }

        /// <summary>
        /// The facts keep their values; only the two statuses go back to None.
        /// </summary>
        public void Disconnect()
        {
            ConnectStatus = eConnectStatus.None;
            GridConnectStatus = eConnectStatus.None;
        }

        /// <summary>
        /// The folder of the server's temporary library.
        /// </summary>
        public string GetTempPath(GARRETRA.IWorkspace iWS)
        {
            // Asked of the server on each call, not cached.
            return GARRETRAWorkspace.GetGARRETRASystemOption(iWS, "WORK");
        }
    }
}
