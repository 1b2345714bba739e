// Stand-in for the metadata server (namespace SASOMI): an in-process server over a repository file.
// OMSProvider signs in to it by host:port; the object manager stand-in checks workspace logins with it.
//
// The repository file is plain XML, saved after every change:
//   <Repository Name="..." Id="..." DefaultServer="...">
//     <User Name="..." Password="..." Trusted="true|false"> <Login AuthDomain="..." Userid="..." Password="..."/> </User>
//     <Service Name="DAVService" URL="http://..."/>
//     objects, each an element named by its type with child elements (ID, Name, ParentID, ...):
//     <Server>, <Library> (child Server names its server), <OMFolder> (empty ParentID: a top folder),
//     <EGProject>, <Report>, <StoredProcess>, <OMDataset>, <InformationMap>, ... (ParentID: their folder),
//     <Group> with <Access Object="objectID">R|W|RW</Access> children,
//     <Action> (Name, ProgID, Type, Authorized, Category; SoftwareComponent: the component it is for)
//   </Repository>
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;

namespace SASOMI
{
    /// <summary>
    /// A signed-in connection to the metadata server; the object manager looks up workspace servers
    /// by logical name through it.
    /// </summary>
    public interface IOMI
    {
        /// <summary>The user this connection acts as (after any impersonation).</summary>
        string UserName { get; }

        /// <summary>
        /// The workspace server registered under a logical name: its host, port and authentication
        /// domain; false when there is none.
        /// </summary>
        bool FindLogicalServer(string logicalName, out string host, out int port, out string authDomain);
    }

    public partial class MetadataServer
    {
        private static readonly Dictionary<string, MetadataServer> s_Servers = new Dictionary<string, MetadataServer>(StringComparer.OrdinalIgnoreCase);
        private static readonly object s_Sync = new object();

        private readonly string m_Address;
        private readonly string m_File;
        private readonly XDocument m_Repository;
        private readonly TcpListener m_Listener;
        private readonly List<KeyValuePair<string, string>> m_OneTimePasswords = new List<KeyValuePair<string, string>>();
        private bool m_fStopped;

        private MetadataServer(string host, int port, string repositoryFile)
        {
            m_Address = Address(host, port);
            m_File = repositoryFile;
            m_Repository = XDocument.Load(repositoryFile);
            // The address is held for as long as the server runs.
            m_Listener = new TcpListener(Dns.GetHostAddresses(host).First(a => a.AddressFamily == AddressFamily.InterNetwork), port);
            m_Listener.Start();
        }

        /// <summary>Starts an in-process server at host:port over a repository file.</summary>
        public static MetadataServer Start(string host, int port, string repositoryFile)
        {
            lock (s_Sync)
            {
                if (s_Servers.ContainsKey(Address(host, port)))
                    throw new InvalidOperationException("A metadata server already runs at " + Address(host, port));
                MetadataServer server = new MetadataServer(host, port, repositoryFile);
                s_Servers.Add(server.m_Address, server);
                return server;
            }
        }

        /// <summary>The server started at host:port, or null.</summary>
        public static MetadataServer Find(string host, int port)
        {
            lock (s_Sync)
            {
                MetadataServer server;
                return s_Servers.TryGetValue(Address(host, port), out server) ? server : null;
            }
        }

        /// <summary>Stops the server; its address is free again.</summary>
        public void Stop()
        {
            lock (s_Sync)
            {
                s_Servers.Remove(m_Address);
                m_Listener.Stop();
                m_fStopped = true;
            }
        }

        /// <summary>
        /// Whether a started server's repository holds an account with this user id and password:
        /// the accounts the workspace server stand-in accepts.
        /// </summary>
        public static bool CheckAccount(string userid, string password)
        {
            lock (s_Sync)
                return s_Servers.Values.Any(s => s.Repository.Descendants().Any(e =>
                    (e.Name == "User" && Same((string)e.Attribute("Name"), userid) || e.Name == "Login" && Same((string)e.Attribute("Userid"), userid))
                    && (string)e.Attribute("Password") == password));
        }

        /// <summary>
        /// True once for a one-time password that a started server issued to this user; false after.
        /// </summary>
        public static bool RedeemOneTimePassword(string userid, string password)
        {
            lock (s_Sync)
                return s_Servers.Values.Any(s => s.m_OneTimePasswords.Remove(new KeyValuePair<string, string>(userid, password)));
        }

        /// <summary>
        /// The Path of the library named so in a started server's repository (any, when the
        /// repository name is null), deployed to that workspace server (any, when null); null when
        /// there is none: what a metadata library engine assigns.
        /// </summary>
        public static string FindLibraryPath(string repository, string library, string server)
        {
            lock (s_Sync)
                return s_Servers.Values.Where(s => repository == null || Same((string)s.Repository.Attribute("Name"), repository))
                    .SelectMany(s => s.Repository.Elements("Library"))
                    .Where(l => Same((string)l.Element("Name"), library) && (server == null || Same((string)l.Element("Server"), server)))
                    .Select(l => (string)l.Element("Path")).FirstOrDefault();
        }

        /// <summary>Signs a user in; a wrong user id or password is refused.</summary>
        public MetadataConnection Connect(string userid, string password)
        {
            lock (s_Sync)
            {
                if (m_fStopped)
                    throw new InvalidOperationException("The metadata server at " + m_Address + " is stopped");
                XElement user = FindUser(userid);
                if (user == null || (string)user.Attribute("Password") != password)
                    throw new UnauthorizedAccessException("Access denied for user " + userid);
                return new MetadataConnection(this, (string)user.Attribute("Name"));
            }
        }

        /// <summary>Registers (or moves) a web service's URL.</summary>
        public void RegisterService(string name, string url)
        {
            lock (s_Sync)
            {
                Repository.Elements("Service").Where(e => Same((string)e.Attribute("Name"), name)).Remove();
                Repository.Add(new XElement("Service", new XAttribute("Name", name), new XAttribute("URL", url)));
                Save();
            }
        }

        internal XElement Repository
        {
            get { return m_Repository.Root; }
        }

        internal bool IsStopped
        {
            get { return m_fStopped; }
        }

        internal static object Sync
        {
            get { return s_Sync; }
        }

        internal XElement FindUser(string userid)
        {
            return Repository.Elements("User").FirstOrDefault(u => Same((string)u.Attribute("Name"), userid));
        }

        internal XElement FindObject(string type, string id)
        {
            return string.IsNullOrEmpty(id) ? null : Repository.Elements(type).FirstOrDefault(e => (string)e.Element("ID") == id);
        }

        internal string IssueOneTimePassword(string userid)
        {
            string password = Guid.NewGuid().ToString("N");
            m_OneTimePasswords.Add(new KeyValuePair<string, string>(userid, password));
            return password;
        }

        internal string NewId()
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}.{1}", (string)Repository.Attribute("Id"),
                Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant());
        }

        internal void Save()
        {
            m_Repository.Save(m_File);
        }

        internal static bool Same(string a, string b)
        {
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }

        private static string Address(string host, int port)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0}:{1}", host, port);
        }
    }

    /// <summary>
    /// A user's session on the metadata server: the repository's objects, the user's stored logins,
    /// one-time passwords and registered services.
    /// </summary>
    public class MetadataConnection : IOMI
    {
        private readonly MetadataServer m_Server;
        private readonly string m_Userid;
        private string m_UserName;
        private bool m_fClosed;

        internal MetadataConnection(MetadataServer server, string userid)
        {
            m_Server = server;
            m_Userid = userid;
            m_UserName = userid;
        }

        /// <summary>The user this connection acts as (after any impersonation).</summary>
        public string UserName
        {
            get { return m_UserName; }
        }

        /// <summary>The user who signed in.</summary>
        public string Userid
        {
            get { return m_Userid; }
        }

        public bool IsOpen
        {
            get { return !m_fClosed && !m_Server.IsStopped; }
        }

        public void Close()
        {
            m_fClosed = true;
        }

        /// <summary>A trusted user acts as another from now on; anyone else is refused.</summary>
        public void Impersonate(string userid)
        {
            lock (MetadataServer.Sync)
            {
                XElement trusted = m_Server.FindUser(m_Userid);
                if ((bool?)trusted.Attribute("Trusted") != true)
                    throw new UnauthorizedAccessException(m_Userid + " is not trusted to act as another user");
                XElement user = m_Server.FindUser(userid);
                if (user == null)
                    throw new UnauthorizedAccessException("No such user: " + userid);
                m_UserName = (string)user.Attribute("Name");
            }
        }

        public string RepositoryName
        {
            get { return (string)m_Server.Repository.Attribute("Name"); }
        }

        public string DefaultServer
        {
            get { return (string)m_Server.Repository.Attribute("DefaultServer"); }
        }

        /// <summary>The server's state, as one XML element.</summary>
        public string Status
        {
            get
            {
                lock (MetadataServer.Sync)
                    return new XElement("ServerStatus",
                        new XElement("ServerState", IsOpen ? "ONLINE" : "OFFLINE"),
                        new XElement("Repository", RepositoryName),
                        new XElement("Objects", m_Server.Repository.Elements().Count(e => e.Element("ID") != null))).ToString();
            }
        }

        /// <summary>
        /// The objects of a type, as XML; with a property, only those whose element of that name holds
        /// the value (a null value: the element is missing or empty).
        /// </summary>
        public string[] GetObjects(string type, string property, string value)
        {
            lock (MetadataServer.Sync)
                return m_Server.Repository.Elements(type)
                    .Where(e => property == null || string.Equals(Value(e.Element(property)), value, StringComparison.Ordinal))
                    .Select(e => e.ToString()).ToArray();
        }

        /// <summary>
        /// Stores an object: one with a known ID is updated, element by element (an empty element
        /// removes the value); any other is added with a new ID. Returns the ID.
        /// </summary>
        public string PutObject(string type, string xml)
        {
            lock (MetadataServer.Sync)
            {
                XElement incoming = XElement.Parse(xml);
                string now = DateTime.Now.ToString("ddMMMyyyy:HH:mm:ss", CultureInfo.InvariantCulture).ToUpperInvariant();
                XElement stored = m_Server.FindObject(type, Value(incoming.Element("ID")));
                if (stored == null)
                {
                    stored = new XElement(type, new XElement("ID", m_Server.NewId()), new XElement("CreateDate", now));
                    m_Server.Repository.Add(stored);
                }
                foreach (XElement child in incoming.Elements().Where(c => c.Name != "ID").ToList())
                {
                    stored.Elements(child.Name).Remove();
                    if (child.HasElements || child.Value.Length > 0)
                        stored.Add(new XElement(child));
                }
                stored.SetElementValue("ModifyDate", now);
                m_Server.Save();
                return (string)stored.Element("ID");
            }
        }

        /// <summary>Deletes an object and whatever it holds; false when there is none.</summary>
        public bool DeleteObject(string type, string id)
        {
            lock (MetadataServer.Sync)
            {
                XElement stored = m_Server.FindObject(type, id);
                if (stored == null)
                    return false;
                Remove(stored);
                m_Server.Save();
                return true;
            }
        }

        /// <summary>Sets a group's access to an object (R, W or RW; empty removes it).</summary>
        public void SetAccess(string groupId, string objectId, string access)
        {
            lock (MetadataServer.Sync)
            {
                XElement group = m_Server.FindObject("Group", groupId);
                if (group == null)
                    throw new ArgumentException("No such group: " + groupId);
                group.Elements("Access").Where(a => (string)a.Attribute("Object") == objectId).Remove();
                if (!string.IsNullOrEmpty(access))
                    group.Add(new XElement("Access", new XAttribute("Object", objectId), access));
                m_Server.Save();
            }
        }

        public bool HasObject(string id)
        {
            lock (MetadataServer.Sync)
                return m_Server.Repository.Elements().Any(e => (string)e.Element("ID") == id);
        }

        /// <summary>The acting user's stored login for an authentication domain.</summary>
        public bool GetLogin(string authDomain, out string userid, out string password)
        {
            lock (MetadataServer.Sync)
            {
                XElement login = FindLogin(authDomain);
                userid = (string)login?.Attribute("Userid");
                password = (string)login?.Attribute("Password");
                return login != null;
            }
        }

        public void PutLogin(string authDomain, string userid, string password)
        {
            lock (MetadataServer.Sync)
            {
                FindLogin(authDomain)?.Remove();
                m_Server.FindUser(m_UserName).Add(new XElement("Login", new XAttribute("AuthDomain", authDomain),
                    new XAttribute("Userid", userid ?? ""), new XAttribute("Password", password ?? "")));
                m_Server.Save();
            }
        }

        public bool DeleteLogin(string authDomain)
        {
            lock (MetadataServer.Sync)
            {
                XElement login = FindLogin(authDomain);
                if (login == null)
                    return false;
                login.Remove();
                m_Server.Save();
                return true;
            }
        }

        /// <summary>A password the acting user can use once, at a workspace server.</summary>
        public string IssueOneTimePassword()
        {
            lock (MetadataServer.Sync)
                return m_Server.IssueOneTimePassword(m_UserName);
        }

        /// <summary>The registered URL of a web service, or null.</summary>
        public string GetServiceURL(string name)
        {
            lock (MetadataServer.Sync)
                return (string)m_Server.Repository.Elements("Service").FirstOrDefault(e => MetadataServer.Same((string)e.Attribute("Name"), name))?.Attribute("URL");
        }

        public bool FindLogicalServer(string logicalName, out string host, out int port, out string authDomain)
        {
            lock (MetadataServer.Sync)
            {
                XElement server = m_Server.Repository.Elements("Server").FirstOrDefault(e => MetadataServer.Same(Value(e.Element("LogicalName")), logicalName));
                host = Value(server?.Element("HostName"));
                port = server == null ? 0 : int.Parse(Value(server.Element("Port")), CultureInfo.InvariantCulture);
                authDomain = Value(server?.Element("AuthDomain"));
                return server != null;
            }
        }

        private XElement FindLogin(string authDomain)
        {
            return m_Server.FindUser(m_UserName).Elements("Login").FirstOrDefault(l => MetadataServer.Same((string)l.Attribute("AuthDomain"), authDomain));
        }

        private void Remove(XElement stored)
        {
            string id = (string)stored.Element("ID");
            stored.Remove();
            foreach (XElement child in m_Server.Repository.Elements().Where(e => Value(e.Element("ParentID")) == id).ToList())
                Remove(child);
        }

        private static string Value(XElement element)
        {
            return element == null || element.Value.Length == 0 ? null : element.Value;
        }
    }
}
