// Stand-in for the workspace server (namespace GARRETRA): an in-process server started at a host and
// port over a folder of this machine, whose workspaces keep their own librefs, filerefs, macro
// variables, options and log. It reports its host facts as macro variables and options, and can
// report itself as z/OS (MVS data set names, bound libraries).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace GARRETRA
{
    public sealed class LocalWorkspaceServer
    {
        private static readonly Dictionary<string, LocalWorkspaceServer> s_Servers =
            new Dictionary<string, LocalWorkspaceServer>(StringComparer.OrdinalIgnoreCase);
        private readonly List<LocalWorkspace> m_Workspaces = new List<LocalWorkspace>();
        private int m_JobCount;

        private LocalWorkspaceServer(string host, int port, string rootFolder)
        {
            Host = host;
            Port = port;
            RootFolder = Path.GetFullPath(rootFolder);
            Version = "9.4";
            VersionLong = "9.04.01M3P000000";
            ClockShift = TimeSpan.Zero;
        }

        /// <summary>Starts a server at host:port whose files live under rootFolder.</summary>
        public static LocalWorkspaceServer Start(string host, int port, string rootFolder)
        {
            Directory.CreateDirectory(rootFolder);
            var server = new LocalWorkspaceServer(host, port, rootFolder);
            lock (s_Servers)
                s_Servers[Key(host, port)] = server;
            return server;
        }

        /// <summary>The server started at host:port, or null.</summary>
        public static LocalWorkspaceServer Find(string host, int port)
        {
            LocalWorkspaceServer server;
            lock (s_Servers)
                return s_Servers.TryGetValue(Key(host, port), out server) ? server : null;
        }

        /// <summary>Stops the server and closes its workspaces.</summary>
        public void Stop()
        {
            lock (s_Servers)
                if (Find(Host, Port) == this)
                    s_Servers.Remove(Key(Host, Port));
            foreach (LocalWorkspace ws in OpenWorkspaces)
                ws.Close();
        }

        public string Host { get; private set; }
        public int Port { get; private set; }
        public string RootFolder { get; private set; }
        /// <summary>Reports itself as z/OS: data set names in RootFolder, bound libraries.</summary>
        public bool IsZOS { get; set; }
        public string Version { get; set; }
        public string VersionLong { get; set; }
        /// <summary>How far the server's clock is ahead of this machine's.</summary>
        public TimeSpan ClockShift { get; set; }

        public LocalWorkspace[] OpenWorkspaces
        {
            get { lock (m_Workspaces) return m_Workspaces.ToArray(); }
        }

        internal LocalWorkspace CreateWorkspace(string user)
        {
            var ws = new LocalWorkspace(this, user, ++m_JobCount);
            lock (m_Workspaces)
                m_Workspaces.Add(ws);
            return ws;
        }

        internal void Closed(LocalWorkspace ws)
        {
            lock (m_Workspaces)
                m_Workspaces.Remove(ws);
        }

        private static string Key(string host, int port)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", host, port);
        }

        internal static COMException Error(uint hresult, string format, params object[] args)
        {
            return new COMException(string.Format(CultureInfo.InvariantCulture, format, args), unchecked((int)hresult));
        }

        internal const uint E_FAIL = 0x80004005;
        internal const uint E_NOTFOUND = 0x80070002;
        internal const uint E_DISCONNECTED = 0x80010108;
        internal const uint E_LOGINFAILURE = 0x8007052E;
        internal const uint E_LIBRARYSPEC = 0x80042000;
    }

    /// <summary>
    /// One workspace: a session on a LocalWorkspaceServer with its own WORK folder.
    /// </summary>
    public sealed class LocalWorkspace : IWorkspace, IUtilities, IOptionService
    {
        private readonly LocalFileService m_FileService;
        private readonly LocalDataService m_DataService;
        private readonly LocalLanguageService m_LanguageService;
        private readonly Dictionary<string, string> m_Macros = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> m_Options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private bool m_fClosed;

        internal LocalWorkspace(LocalWorkspaceServer server, string user, int job)
        {
            Server = server;
            User = user;
            UniqueIdentifier = Guid.NewGuid().ToString("D").ToUpperInvariant();
            WorkFolder = Path.Combine(Path.GetTempPath(), "GARRETRA.Work", UniqueIdentifier);
            Directory.CreateDirectory(WorkFolder);

            bool zos = server.IsZOS;
            m_Macros["SERVERVERSION"] = server.Version;
            m_Macros["SERVERVERSIONLONG"] = server.VersionLong;
            m_Macros["SERVICEPACK"] = server.VersionLong.Substring(Math.Max(0, server.VersionLong.IndexOf('M')));
            m_Macros["OSNAME"] = zos ? "z/OS" : System.Environment.OSVersion.Platform.ToString();
            m_Macros["OSFAMILY"] = zos ? "z/OS" : (Path.DirectorySeparatorChar == '\\' ? "Windows" : "Unix");
            m_Macros["OSVERSION"] = zos ? "2.4" : System.Environment.OSVersion.Version.ToString();
            m_Macros["JOBID"] = job.ToString(CultureInfo.InvariantCulture);
            m_Macros["SERVERUSER"] = user;
            m_Macros["CLIENTUSER"] = System.Environment.UserName;
            m_Macros["HOSTNAME"] = server.Host;
            m_Macros["CPUCOUNT"] = System.Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture);
            m_Macros["MODELNAME"] = zos ? "MAINFRAME" : "PC";
            m_Macros["MODELNUMBER"] = System.Environment.Is64BitOperatingSystem ? "X64" : "X86";
            m_Macros["SERIALNUMBER"] = System.Environment.MachineName;
            m_Options["ENCODING"] = "UTF-8";
            m_Options["WORK"] = WorkFolder;
            m_Options["VALIDVARNAME"] = "V7";
            m_Options["VALIDMEMNAME"] = "COMPATIBLE";

            m_FileService = new LocalFileService(this);
            m_DataService = new LocalDataService(this);
            m_LanguageService = new LocalLanguageService(this);
        }

        public LocalWorkspaceServer Server { get; private set; }
        public string User { get; private set; }
        public string UniqueIdentifier { get; private set; }
        public string WorkFolder { get; private set; }
        public bool IsClosed { get { return m_fClosed; } }

        public DataService DataService { get { Check(); return m_DataService; } }
        public ILanguageService LanguageService { get { Check(); return m_LanguageService; } }
        public IUtilities Utilities { get { Check(); return this; } }
        public IFileService FileService { get { Check(); return m_FileService; } }
        IOptionService IUtilities.OptionService { get { Check(); return this; } }

        internal LocalDataService Data { get { return m_DataService; } }
        internal Dictionary<string, string> Macros { get { return m_Macros; } }
        internal Dictionary<string, string> Options { get { return m_Options; } }

        /// <summary>The macro variables as the server reports them, the clock included.</summary>
        internal IEnumerable<KeyValuePair<string, string>> MacroVariables
        {
            get
            {
                foreach (var pair in m_Macros)
                    yield return pair;
                yield return new KeyValuePair<string, string>("SERVERDATETIME",
                    (DateTime.Now + Server.ClockShift).ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture));
            }
        }

        public void Close()
        {
            if (m_fClosed)
                return;
            m_fClosed = true;
            Server.Closed(this);
            try { Directory.Delete(WorkFolder, true); }
            catch (IOException) { }
        }

        internal void Check()
        {
            if (m_fClosed)
                throw LocalWorkspaceServer.Error(LocalWorkspaceServer.E_DISCONNECTED, "The workspace {0} is closed.", UniqueIdentifier);
        }

        /// <summary>
        /// Answers the named options: one value per known name; unknown names are reported as errors.
        /// </summary>
        public void GetOptions(ref Array names, out Array types, out Array isPortable, out Array isStartupOnly,
            out Array values, out Array errorIndices, out Array errorCodes, out Array errorMessages)
        {
            Check();
            var found = new List<string>();
            var errors = new List<int>();
            for (int i = 0; i < names.Length; i++)
            {
                string value;
                if (m_Options.TryGetValue((string)names.GetValue(i), out value))
                    found.Add(value);
                else
                    errors.Add(i);
            }
            values = found.ToArray();
            types = Array.ConvertAll(values as string[], v => "CHAR");
            isPortable = new bool[found.Count];
            isStartupOnly = new bool[found.Count];
            errorIndices = errors.ToArray();
            errorCodes = Array.ConvertAll(errors.ToArray(), i => unchecked((int)LocalWorkspaceServer.E_NOTFOUND));
            Array asked = names;
            errorMessages = Array.ConvertAll(errors.ToArray(), i => "Unknown option " + asked.GetValue(i));
        }
    }
}
