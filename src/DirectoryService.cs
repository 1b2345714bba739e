/*
 * Gives clients one entry point to a metadata directory held by a Broker. Each callable method
 * packs its arguments into an object array. When AsyncNeeded is false, it calls a private overload
 * of the same name directly; otherwise it hands that overload to the inherited Execute and gives
 * the caller null. The three login methods build a provider, dispose any earlier broker and
 * search, create a new Broker and attach the login and workspace-timeout handlers. Those handlers
 * relay the events to this service's subscribers. Search reuses one Search per broker and forwards
 * its results event, and Dispose tears down the provider connection, broker and search.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.Misc;
using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Utilities.RMP;
using System.Xml;
using EC.Base;
using System.IO;
using System.Reflection;
using GARRETRA.EC.Directory.TransferObjects;
using GARRETRA.EC.Utilities.Interop;
using XmlUtil = GARRETRA.EC.Utilities.Xml.Tools;
using XMLSign = GARRETRA.EC.Utilities.Xml.XMLSigning;
using Key = System.Security.Cryptography.RSAParameters;
using GARRETRA.EC.Security;


namespace GARRETRA.EC.Directory
{
    /// <summary>
    /// 'Directory Service' is the primary interface to the rest of the Directory
    /// component for clients.
    /// </summary>
    [Transferable()]
    [CompassLogger()]
    public sealed class DirectoryService : RemoteObject
    {
        // Members
        private bool m_fConnected;
        /// <summary>
        /// Guards Dispose so the cleanup of the broker and search runs on the first call only.
        /// </summary>
        private bool m_fDisposed;
        /// <summary>
        /// Replaced by each login method and left non-null afterwards; Clear and Search use a null
        /// value to reject calls made before any login.
        /// </summary>
        private Broker m_Broker;   
        /// <summary>
        /// Created lazily by Search and set back to null by DisposeBroker, so a new login gets a
        /// new Search bound to the new broker.
        /// </summary>
        private Search m_Search;
        /// <summary>
        /// Keeps this placeholder until a login method stores the provider's user name; Dispose
        /// does not reset it.
        /// </summary>
        private string m_UserName = "<unknown>";
        
        // Events
        public event EventHandler<LoginEventArgs> LoginRequired;
        /// <summary>
        /// Raised from m_Search_SearchResultsReady with the Search as sender, only while someone is
        /// subscribed.
        /// </summary>
        public event EventHandler<SearchResultsReadyEventArgs> SearchResultsReady;
        /// <summary>
        /// Relayed from the broker; with no subscriber, OnWorkspaceTimeout answers the event itself
        /// with Abandon.
        /// </summary>
        public event EventHandler<WorkspaceTimeoutEventArgs> WorkspaceTimeout;

        /// <summary>
        /// One logger for all instances, named after the declaring type.
        /// </summary>
        private readonly static log4net.ILog s_Logger = log4net.LogManager.
            GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        //------------------------------------------------------------------------
        #region Constructors and Destructors

        public DirectoryService(Action<string, Action<string>> proxyCall) : base(proxyCall)
        {
        }

        public DirectoryService()
        {
        }

        #endregion Constructors

        //------------------------------------------------------------------------
        #region RemoteObject implementation

        [Callable()]
        public string GetConnectionProperties()
        {
            // Every callable wrapper follows this shape. When AsyncNeeded is false, the private
            // overload runs inline and its result is returned. Otherwise the overload goes to
            // Execute as a Func over the same array, and this call returns null, so a null here
            // does not mean the lookup found nothing.
            object[] args = new object[0];
            if (!this.AsyncNeeded)
            {
                return GetConnectionProperties(args);
            }
            Func<object[], object> method = GetConnectionProperties;
            Execute(method, args);
            return null;
        }

        [Callable()]
        public string GetUserLibraryName(string serverName)
        {
            // The server name stays at position 0, where the private overload reads it.
            object[] args = new object[] { serverName };
            if (!this.AsyncNeeded)
            {
                return GetUserLibraryName(args);
            }
            Func<object[], object> method = GetUserLibraryName;
            Execute(method, args);
            return null;
        }

        [Callable()]
        public WorkspaceServer[] GetWorkspaceServers()
        {
            object[] args = new object[0];
            if (!this.AsyncNeeded)
            {
                return GetWorkspaceServers(args);
            }
            Func<object[], object> method = GetWorkspaceServers;
            Execute(method, args);
            return null;
        }

        [Callable()]
        public TransferObjects.Library[] GetLibraries(string serverName)
        {
            object[] args = new object[] { serverName };
            if (!this.AsyncNeeded)
            {
                return GetLibraries(args);
            }
            Func<object[], object> method = GetLibraries;
            Execute(method, args);
            return null;
        }

        [Callable()]
        public TransferObjects.Dataset[] GetDatasets(string serverName, string libraryName)
        {
            // Order matters: the private GetDatasets reads position 0 as the server and position 1
            // as the library.
            object[] args = new object[] { serverName, libraryName };
            if (!this.AsyncNeeded)
            {
                return GetDatasets(args);
            }
            Func<object[], object> method = GetDatasets;
            Execute(method, args);
            return null;
        }

        #endregion RemoteObject implementation

        //------------------------------------------------------------------------
        #region Interface

        [Callable()]
        public bool IsConnected
        {
            // Set true by each login method and never set false by this class, not even in
            // Dispose.
            get { return m_fConnected; }
            internal set { m_fConnected = value; }
        }

        [Callable()]
        public string UserName
        {
            get { return m_UserName; }
            internal set { m_UserName = value; }
        }

        #endregion Interface

        //------------------------------------------------------------------------
        #region Methods

        /// <summary>
        /// returns the user name if succeeds.
        /// </summary>
        [Asynchronous()]
        public string Login(string hostName, string port, string user, string password,
            string securityPackage = "Negotiate",
            string servicePrincipalName = "",
            string securityPackageList = "Kerberos,NTLM")
        {
            // The three optional security values go at positions 4 to 6 after the four connection
            // values; the private Login reads positions 0 to 3.
            object[] args = new object[] {hostName, port, user, password, securityPackage, 
                servicePrincipalName, securityPackageList};
            if (!this.AsyncNeeded)
            {
                return Login(args);
            }
            Func<object[], object> method = Login;
            Execute(method, args);
            return null;
        }

        [Asynchronous()]
        public string LoginWith(Provider provider)
        {
            // The provider travels as a plain object, and the private LoginWith rejects anything
            // that is not a Provider.
            object[] args = new object[] { provider };
            if (!this.AsyncNeeded)
            {
                return LoginWith(args);
            }
            Func<object[], object> method = LoginWith;
            Execute(method, args);
            return null;
        }

        [Asynchronous()]
        public string LoginAs(string user, 
            string hostName, string port, string trustUser, string trustPassword)
        {
            object[] args = new object[] { user, hostName, port, trustUser, trustPassword };
            if (!this.AsyncNeeded)
            {
                return LoginAs(args);
            }
            Func<object[], object> method = LoginAs;
            Execute(method, args);
            return null;
        }

        [Asynchronous()]
        public void Clear(string objReference)
        {
            // The broker check below runs before the async dispatch, so a call made before login
            // throws on the caller's path even when AsyncNeeded is true.
            if (s_Logger.IsDebugEnabled)
            {
                s_Logger.DebugFormat("Enter: Clear(objReference = {0})", 
                    objReference);
            }

            if (m_Broker == null)
            {
                throw new InvalidOperationException("Login required for Directory Service");
            }
            
            // A null or empty reference makes the private Clear refresh the whole broker rather
            // than one object.
            object[] args = new object[] { objReference };
            if (!this.AsyncNeeded)
            {
                Clear(args);
                return;
            }
            Func<object[], object> method = Clear;
            Execute(method, args);
        }

        [Asynchronous()]
        public void Search(string xml, bool refreshCollections)
        {
            if (s_Logger.IsDebugEnabled)
            {
                s_Logger.DebugFormat("Enter: Search(xml = {0}, refreshCollections = {1})", 
                    xml, 
                    refreshCollections ? "true" : "false");
            }

            // Unlike the lookup wrappers, this method never goes through Execute; StartSearch is
            // called on the calling path.
            if (m_Broker == null)
            {
                throw new InvalidOperationException("Login required for Directory Service");
            }

            // Rejected before any Search exists, so a bad first call creates no Search and
            // attaches no handler.
            if (string.IsNullOrEmpty(xml))
            {
                throw new ArgumentOutOfRangeException("xml", "XML cannot be null or empty.");
            }

            // One Search is created per sign-in and reused; the results handler is attached only
            // on creation, so repeated searches never raise SearchResultsReady twice.
            if (m_Search == null)
            {
                m_Search = new Search(m_Broker);
                m_Search.SearchResultsReady += m_Search_SearchResultsReady;
            }

            // refreshCollections is passed through unchanged; results arrive later through
            // m_Search_SearchResultsReady.
            m_Search.StartSearch(xml, refreshCollections);
        }

        [Asynchronous()]
        public CommentManager GetCommentManager()
        {
            // The same dispatch as the other wrappers, with the check inverted and a single null
            // argument in place of an object array.
            if (this.AsyncNeeded)
            {
                Func<object, object> method = GetCommentManager;
                Execute(method, null);
                return null;
            }
            return GetCommentManager(null);
        }

        #endregion Methods

        #region Properties

        /// <summary>
        /// Gets the entire metadata directory
        /// </summary>
        public Model.Broker Broker
        {
            get
            {
                // Guards on the connected flag rather than on m_Broker itself.
                if (!this.IsConnected)
                {
                    throw new InvalidOperationException("Login required for Directory Service");
                }

                return m_Broker;
            }
        }

        #endregion Properties

        //------------------------------------------------------------------------
        #region Event Handlers

        /// <summary>
        /// The broker is the root of the object hierarchy, so login requests will 
        /// ultimately wind up here.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="lea"></param>
        private void OnLoginRequired(object sender, LoginEventArgs lea)
        {
            // The login methods attach this handler to each new broker's AuthenticationManager;
            // the original sender is passed on unchanged.
            if (LoginRequired != null)
            {
                /**
                 * Proxy the request.
                */
                LoginRequired(sender, lea);
            }
            else
            {
                /**
                 * Cancel the request to prevent a connection from being attempted.
                */
                lea.User = null;
            }
        }

        /// <summary>
        /// A workspace, likely cached, has timed out.
        /// </summary>
        private void OnWorkspaceTimeout(object sender, WorkspaceTimeoutEventArgs e)
        {
            // With no subscriber, the answer is Abandon; a subscriber is left to set e.Action
            // itself.
            if (WorkspaceTimeout != null)
            {
                // proxy the request
                WorkspaceTimeout(sender, e);
            }
            else
            {
                s_Logger.Debug("No WorkspaceTimeout handler on DirectoryService. So restarting workspace.");
                e.Action = WorkspaceTimeoutEventArgs.eActions.Abandon;
            }
        }


        void m_Search_SearchResultsReady(object sender, SearchResultsReadyEventArgs e)
        {
            // With no subscriber, the results are dropped.
            if (SearchResultsReady != null)
            {
                SearchResultsReady(sender, e);
            }
        }

        #endregion Event Handlers

        //------------------------------------------------------------------------
        #region IDispose members

        protected override void Dispose(bool disposing)
        {
            s_Logger.DebugFormat("Enter: Dispose({0}). m_fDisposed = {1}", 
                disposing.ToString(), 
                m_fDisposed.ToString());

            // m_fDisposed is set before the cleanup, so a repeated or re-entrant call skips it.
            if (!m_fDisposed)
            {
                m_fDisposed = true;
                if (disposing)
                {
                    if (s_Logger.IsDebugEnabled)
                    {
                        s_Logger.Debug("Disposing.");
                    }

                    // The provider is disconnected only when it reports a live connection, and
                    // before the broker is disposed.
                    if ((m_Broker != null) && (m_Broker.OMSProvider != null) && m_Broker.OMSProvider.IsConnected)
                    {
                        s_Logger.DebugFormat("Calling disconnect on OMSProvider, host={0}, port={1}", m_Broker.OMSProvider.HostNames, m_Broker.OMSProvider.Ports);
                        m_Broker.OMSProvider.Disconnect();
                    }

                    if (m_Broker != null)
                    {
                        m_Broker.Dispose();
                    }

                    if (m_Search != null)
                    {
                        m_Search.Dispose();
                    }
                }
            }
            // The base class is disposed on every call, including repeats that skipped the cleanup
            // above.
            base.Dispose(disposing);
        }
        #endregion

        #region Private Methods

        private string GetConnectionProperties(object[] args)
        {
            /**
             * <MetadataConnection>
             *   <IsConnected>false</IsConnected>
             * </MetadataConnection>
            */

            XDocument xDoc = new XDocument();
            // Uses the connected flag, not m_Broker, to pick the shape. When connected, the XML
            // holds IsConnected, HostName, Port, UserID, UserName and DefaultServer, followed by
            // the child nodes of the parsed ServerStatus. For example, a status of
            // <S><Up>1</Up></S> adds <Up>1</Up> after DefaultServer.
            if (!m_fConnected)
            {
                xDoc.Add(new XElement("MetadataConnection",
                                      new XElement("IsConnected",
                                                   "False")));
            }
            else
            {
                // The status string must be well-formed XML with one root element, or
                // XElement.Parse throws.
                XElement serverStatus = XElement.Parse(m_Broker.OMSProvider.ServerStatus);

                xDoc.Add(new XElement("MetadataConnection", new object[]
                                                             {
                                                                 new XElement("IsConnected", "True"),
                                                                 new XElement("HostName", 
                                                                              m_Broker.OMSProvider.HostName),
                                                                 new XElement("Port", 
                                                                              m_Broker.OMSProvider.Port),
                                                                 new XElement("UserID", 
                                                                              m_Broker.OMSProvider.Userid),
                                                                 new XElement("UserName", 
                                                                              m_Broker.OMSProvider.UserName),
                                                                 new XElement("DefaultServer", 
                                                                              m_Broker.OMSProvider.DefaultServer),
                                                                 serverStatus.Nodes()
                                                             }));
            }

            // No XML declaration is added, since the document only ever receives the one element.
            return xDoc.ToString();
        }

        /// <summary>
        /// Login method
        /// Returns the user name.
        /// This method should only be called when the user supplies credentials.
        /// For all other situations, the OnLoginRequest method will get called.
        /// The login user name.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string Login(object[] args)
        {
            s_Logger.Debug("Enter: Login()");

            // Each value is read with as, so a non-string argument becomes null.
            string hostName = args[0] as string;
            string port = args[1] as string;
            string user = args[2] as string;
            string password = args[3] as string;
            // The fifth constructor argument is null here, while LoginAs passes "Web".
            OMSProvider omsp = new OMSProvider(
                hostName,
                port,
                user,
                password,
                null);

            // The old broker is disposed before the new one replaces it, so its events stop
            // reaching this service; the search made with it goes too.
            DisposeBroker();
            m_Broker = new Broker(omsp);
            m_Broker.AuthenticationManager.LoginRequired += OnLoginRequired;
            m_Broker.WorkspaceTimeout += OnWorkspaceTimeout;

            // These are set only after the broker is built and wired, so a throw while creating
            // the provider or broker leaves IsConnected and UserName as they were.
            m_fConnected = true;
            m_UserName = omsp.UserName;
            return omsp.UserName;
        }

        /// <summary>
        /// Sets up connection to OMS using supplied Provider (On login required from OMS).
        /// Returns the user name.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string LoginWith(object[] args)
        {
            s_Logger.Debug("Enter: LoginWith()");

            Provider prov = args[0] as Provider;
            if (prov == null)
            {
                throw new InvalidOperationException("LoginWith provider argument not a valid Provider object.");
            }

            s_Logger.Debug(string.Format("hostname={0}, port={1}",
                prov.HostName, prov.Port));

            DisposeBroker();

            m_Broker = new Broker(prov);
            // Only this login path tolerates a broker without an AuthenticationManager; the
            // workspace-timeout handler is attached either way.
            if (m_Broker.AuthenticationManager != null)
            {
                m_Broker.AuthenticationManager.LoginRequired += OnLoginRequired;
            }
            m_Broker.WorkspaceTimeout += OnWorkspaceTimeout;

            m_fConnected = true;
            m_UserName = prov.UserName;
            return prov.UserName;
        }

        /// <summary>
        /// Creates metadata connection and spawns workspaces for a specified user.
        /// Overrides default values of op2 protocol and web as security package.
        /// Returns the user name.
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        private string LoginAs(object[] args)
        {
            s_Logger.Debug("Enter: LoginAs()");

            /**
             * SPN/Kerberos credentials cannot be used with Login As. Credentials + Username/Password
             * must be used instead.
            */
            string user = args[0] as string;
            string hostName = args[1] as string;
            string port = args[2] as string;
            string trustUser = args[3] as string;
            string trustPassword = args[4] as string;

            s_Logger.Debug(string.Format("user={0}, hostname={1}, port={2}",
                user, hostName, port));

            /**
             * Create an OMS provider using 'Login As option'. Set the OMS protocol to WEB
             * and security package to 'web'. Use the OMS provider to Impersonate the user.
            */
            OMSProvider omsp = new OMSProvider(
                hostName,
                port,
                trustUser,
                trustPassword,
                "Web");

            // Impersonation is applied to the provider before the broker is created from it, and
            // the returned name is read from the provider afterwards.
            omsp.Impersonate(user);

            // As in Login and LoginWith, any previous broker and its search are disposed first.
            DisposeBroker();
            m_Broker = new Broker(omsp);
            m_Broker.AuthenticationManager.LoginRequired += OnLoginRequired;
            m_Broker.WorkspaceTimeout += OnWorkspaceTimeout;

            m_UserName = omsp.UserName;
            m_fConnected = true;
            return omsp.UserName;
        }

        private string GetUserLibraryName(object[] args)
        {
            string serverName = args[0] as string;
            // No existence check precedes the lookup; a missing server is caught by the as-cast
            // null test below.
            Server server = m_Broker.Root.Servers[serverName] as Server;
            if (server == null)
            {
                throw new ArgumentException("Server does not exist.", "serverName");
            }
            // A workspace is taken from the server and handed straight back before UserLibrary is
            // read.
            server.ReturnWorkspace(server.GetWorkspace());
            return server.UserLibrary.Name;
        }

        private WorkspaceServer[] GetWorkspaceServers(object[] args)
        {
            // One transfer object per server, copying name, display name, description and host
            // name; with no servers the result is an empty array.
            List<WorkspaceServer> wsList = new List<WorkspaceServer>();
            foreach (Server s in m_Broker.Root.Servers)
            {
                wsList.Add(new WorkspaceServer(s));
            }
            return wsList.ToArray();
        }

        private TransferObjects.Library[] GetLibraries(object[] args)
        {
            // Checks run in order: exactly one argument, a non-blank name after trimming, then a
            // known server. For example, "  prod " is trimmed to "prod" before the Contains test
            // and the indexer lookup.
            if ((args == null) || (args.Length != 1))
            {
                throw new ArgumentException(
                    "Incorrect arguments specified. Expecting single serverName argument.",
                    "args");
            }

            string serverName = (args[0] as string).Trim();
            if (string.IsNullOrWhiteSpace(serverName))
            {
                throw new ArgumentException(
                    "Server name not specified.",
                    "args");
            }

            if (!m_Broker.Root.Servers.Contains(serverName))
            {
                throw new ArgumentException(
                    string.Format("Server '{0}' not found.", serverName),
                    "args");
            }

            Server s = m_Broker.Root.Servers[serverName] as Server;
            // Each model library is copied into a transfer object carrying only name, display name
            // and description.
            List<TransferObjects.Library> libList = new List<TransferObjects.Library>();
            foreach (Model.Library l in s.Libraries)
            {
                libList.Add(new TransferObjects.Library(l));
            }

            return libList.ToArray();
        }

        private TransferObjects.Dataset[] GetDatasets(object[] args)
        {
            // Requires exactly two arguments, server first and library second; both are trimmed
            // before the blank checks.
            if ((args == null) || (args.Length != 2))
            {
                throw new ArgumentException(
                    "Incorrect arguments specified. Expecting serverName and libraryName arguments.",
                    "args");
            }

            string serverName = (args[0] as string).Trim();
            string libraryName = (args[1] as string).Trim();

            if (string.IsNullOrWhiteSpace(serverName))
            {
                throw new ArgumentException(
                    "ServerName not specified.",
                    "args");
            }

            if (string.IsNullOrWhiteSpace(libraryName))
            {
                throw new ArgumentException(
                    "LibraryName not specified.", 
                    "args");
            }

            if (!m_Broker.Root.Servers.Contains(serverName))
            {
                throw new ArgumentException(
                    string.Format("Server '{0}' not found.", 
                    serverName), 
                    "args");
            }

            Server s = m_Broker.Root.Servers[serverName] as Server;
            // The library is looked up only on the chosen server. For example, "Lib1" on server
            // "A" fails with the not-found message even if server "B" holds it.
            if (!s.Libraries.Contains(libraryName))
            {
                throw new ArgumentException(
                    string.Format("Library '{0}' not found on server '{1}'.",
                    libraryName,
                    serverName), 
                    "args");
            }

            Model.Library l = s.Libraries[libraryName] as Model.Library;
            List<TransferObjects.Dataset> dsList = new List<TransferObjects.Dataset>();
            foreach (Model.Dataset d in l.Datasets)
            {
                dsList.Add(new TransferObjects.Dataset(d));
            }

            return dsList.ToArray();
        }

        private object Clear(object[] args)
        {
            string objReference = args[0] as string;
            // An empty reference refreshes from the broker root; otherwise only the object
            // GetObject resolves is refreshed.
            if (string.IsNullOrEmpty(objReference))
            {
                // refresh the root
                m_Broker.Refresh();
            }
            else
            {
                Model.Base obj = m_Broker.GetObject(objReference);
                obj.Refresh();
            }

            // Returns null only to fit the Func<object[], object> shape that Execute takes.
            return null;
        }

        private CommentManager GetCommentManager(object arg)
        {
            // A new CommentManager is built on the current broker for every call.
            return new CommentManager(m_Broker);
        }

        /// <summary>
        /// Disposes the broker of the last sign-in, if any, and the search made with it; the next
        /// Search makes one with the new broker.
        /// </summary>
        private void DisposeBroker()
        {
            // With no earlier login there is nothing to dispose, and any m_Search is left as is.
            if (m_Broker == null)
                return;
            // m_Broker still points at the disposed broker when this returns; every caller assigns
            // a new one on its next line.
            m_Broker.Dispose();
            if (m_Search != null)
            {
                m_Search.Dispose();
                m_Search = null;
            }
        }
        #endregion
    }
}
