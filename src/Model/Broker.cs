/*
 * Broker is the entry point of the directory model. Its constructor creates the root node, starts
 * object-manager creation on a worker thread, connects the provider and, for an OMSProvider, sets
 * up metadata and authentication managers. Model collections call back into PopulateCollection,
 * which picks a loader by item type name: metadata queries, a file provider, or the parent
 * object's own loader. GetObject resolves full names and SBIP strings by walking from Root through
 * properties and collection indexers. DeleteObject and PutObject send changes through
 * MetadataManager, and StateChanged and NotifyReceived pass model changes and DMR messages on to
 * listeners.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using GARRETRA.EC.Directory.Metadata;
using System.Reflection;
using GARRETRA.EC.Format;
using System.Threading;

using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Summary description for Broker.
    /// </summary>
    public sealed class Broker : IDisposable
    {
        /// <summary>
        /// Signature of CreateObjectMgr, so the constructor can start it asynchronously with
        /// BeginInvoke.
        /// </summary>
        private delegate void ObjectMgrDelegate();

        // Events
        public EventHandler StateChanged = null;
        /// <summary>
        /// Raised from OnDMR with the message text as sender and null event args.
        /// </summary>
        public EventHandler NotifyReceived = null;
        /// <summary>
        /// Handlers set Action on the event args; when no handler is attached,
        /// RaiseWorkspaceTimeout chooses Abandon itself.
        /// </summary>
        public EventHandler<WorkspaceTimeoutEventArgs> WorkspaceTimeout;

        // Private fields
        private System.Reflection.Assembly m_Assembly; //for model objects
        /// <summary>
        /// Simple name of the executing assembly, used by PopulateFromFileProvider as the namespace
        /// prefix when it resolves model types.
        /// </summary>
        private string m_AssemblyName; //for model objects
        private string m_SoftwareComponent; //software component used (for IOM objects)
        private bool m_fDisposed = false;
        /// <summary>
        /// When true, PopulateCollection leaves PrivateOlapServer collections empty.
        /// </summary>
        private bool m_fRestrictMode;

        // convenience references to server objects
        private MetadataManager m_MM;
        /// <summary>
        /// Both stay null unless the constructor received an OMSProvider; PopulateFromMetadata and
        /// the OMSProvider property test m_MM for null.
        /// </summary>
        private AuthenticationManager m_AuthMgr;
        /// <summary>
        /// Signalled by CreateObjectMgr once the factory and keeper exist; the constructor waits on
        /// it.
        /// </summary>
        private ManualResetEvent m_OMCreateSync = new ManualResetEvent(false);

        // point to some distinguished model objects
        private Root m_Root;
        /// <summary>
        /// Only stored and returned through DatasetCopy; nothing in this class reads it.
        /// </summary>
        private IDatasetCopy m_iDatasetCopy;

        // IOM objects (for direct connection models)
        private GARRETRAObjectManager.ObjectFactoryMulti2 m_ObjectFactory;
        /// <summary>
        /// Created on a worker thread in CreateObjectMgr and exposed only through internal
        /// properties.
        /// </summary>
        private GARRETRAObjectManager.ObjectKeeper m_ObjectKeeper;

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        // Constants
        internal const string c_FileProviderName = "SDSFileProvider.xml";
        /// <summary>
        /// Name of the server entry that PopulateCollection adds to every Server collection.
        /// </summary>
        internal const string c_LocalName = "local";

        //Diagnostic Message Receiver Optics
        private static DMR s_DMR;
        private const int c_DMRRefresh = 101;

         // Construction
        internal Broker(Provider provider)
        {

            s_Logger.Debug("Enter: Broker(provider) ctor");
            
            m_Root = new Root(this);
            m_Assembly = System.Reflection.Assembly.GetExecutingAssembly();
            m_AssemblyName = new AssemblyName(m_Assembly.FullName).Name;
            // Assigned before CreateObjectMgr is started, because that method reads
            // ApplicationName on the worker thread.
            ApplicationName = provider.ApplicationName;

            // Create Diagnostic Log reference
            try
            {
                // s_DMR is static, so each new Broker replaces it and attaches its own OnDMR
                // handler; a failure here is swallowed so the broker still works without DMR
                // messages.
                s_DMR = new DMR("SDS.Model.Broker", DMR.eScope.Application, true);
                s_DMR.MessageReceived += new System.EventHandler(OnDMR);
            }
            catch
            {
                //Ignore this failure!
            }

            // Create Object Manager
            s_Logger.Debug("Creating ObjectManager");
            ObjectMgrDelegate cb = new ObjectMgrDelegate(CreateObjectMgr);
            // Creation runs on a thread-pool thread; WaitOne blocks at most 5000 ms and the
            // constructor then goes on to the provider connection whether or not CreateObjectMgr
            // has signalled.
            cb.BeginInvoke(null, null);
            m_OMCreateSync.WaitOne(5000, false);

            // Connect to provider
            if (!provider.IsConnected)
            {
                s_Logger.Debug("Connecting to provider.");
                provider.Connect();
                s_Logger.Debug("Connection complete");
            }
            else
            {
                s_Logger.Debug("Provider already connected");
            }

            // Only an OMSProvider gets a MetadataManager and AuthenticationManager; with any other
            // provider m_MM stays null, so PopulateFromMetadata adds nothing and the OMSProvider
            // property returns null.
            if (provider is OMSProvider)
            {
                m_MM = new MetadataManager((OMSProvider)provider);
                m_AuthMgr = new AuthenticationManager(((OMSProvider)provider));
                // Static link used by the Action type; Dispose clears it only if it still points
                // at this broker.
                Action.s_Broker = this;
            }
            s_Logger.Debug("Leave: Broker(provider) ctor");
        }

        // Methods
        public Base GetObject(string objReference)
        {
            // This function allows you to retrieve a Model Object by its fully qualified 
            // Name or an SBIP. It starts at the Root Node and walks the tree to find the
            // requested Node. If an invalid name is passed, it will return null.
            string objName = objReference;

            if (objName.ToUpperInvariant().StartsWith("SBIP://METASERVER"))
                objName = objName.Substring("SBIP://METASERVER".Length);
            // A leading slash marks an SBIP path, which FullNameFromSBIP turns into a full name of
            // the form "C:/OMFolders/A/N/x", where C and N are the class and collection names
            // derived from the type in parentheses.
            objName = objName.StartsWith("/", StringComparison.OrdinalIgnoreCase) ? FullNameFromSBIP(objName) : objName;

            Base obj = m_Root;
            try
            {
                // Splitting on both slash kinds drops empty pieces, and the loop starts at index
                // 1, so the first piece (the "C:" class prefix of a full name) is skipped and the
                // walk begins at Root.
                string[] names = objName.Split(new char[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                for (int i = 1; i < names.Length; i++)
                {
                    string name = names[i];
                    // A collection is indexed by name; any other node is asked by reflection for a
                    // public instance property of that name, e.g. "OMFolders" on Root, then "A" in
                    // that collection.
                    if (obj is Collection)
                        obj = ((Collection)obj)[name] as Base;
                    else
                        obj = obj.GetType().InvokeMember(name, BindingFlags.GetProperty | BindingFlags.Instance | BindingFlags.Public, null, obj, null, System.Globalization.CultureInfo.InvariantCulture) as Base;
                }
            }
            catch
            {
                // if anything goes wrong, just return null
                return null;
            }

            // A name that is not found gives null from the indexer or the cast, and the next step
            // then throws on the null node, so a path that breaks anywhere returns null, either
            // directly or through the catch.
            return obj;
        }

        public void DeleteObject(Base obj)
        {
            if (obj == null) throw new ArgumentNullException("obj");

            // Dispatch uses the exact runtime class name, so a subclass of a listed type falls to
            // the default case and is rejected.
            string typeName = obj.GetType().Name;
            switch (typeName)
            {
                case "Library":
                    m_MM.DeleteObject(typeName, new string[] { obj.ID });
                    break;
                // For folders here, and for the project-like documents below, content is removed
                // first only when the configured content service is not Builtin; a failure there
                // is logged at Info and the metadata object is still deleted.
                case "OMFolder":
                    try
                    {
                        var omfolder = obj as OMFolder;
                        if (ContentServiceType != eContentService.Builtin)
                            omfolder.DeleteContentFolder();
                    }
                    catch (Exception e)
                    {
                        s_Logger.Info("Exception while deleting content folder.", e);
                    }
                    m_MM.DeleteObject(typeName, new string[] { obj.ID });
                    break;
                // Same pattern as OMFolder, using ProjectBase content deletion.
                case "EGProject":
                case "AMOExcelDocument":
                case "AMOWordDocument":
                case "AMOPPDocument":
                case "SGAWorkspace":
                    try
                    {
                        var projBase = obj as ProjectBase;
                        if (ContentServiceType != eContentService.Builtin)
                            projBase.DeleteContent();
                    }
                    catch (Exception e)
                    {
                        s_Logger.Info("Exception while deleting content.", e);
                    }
                    m_MM.DeleteObject(typeName, new string[] { obj.ID });
                    break;
                // Folder and File delete themselves instead of going through MetadataManager.
                case "Folder":
                    var folder = obj as Folder;
                    folder.Delete();
                    break;
                case "File":
                    var file = obj as File;
                    file.Delete();
                    break;
                // Unlisted types raise ArgumentException with the type name in Data["typeName"].
                default:
                    var ex = new ArgumentException("Delete not supported for requested object");
                    ex.Data["typeName"] = typeName;
                    throw ex;
            }
        }

        public void Refresh()
        {
            // This function notifies the broker that it needs to re-sync its model with server. 
            // This should result in the firing of change events.
            m_Root.Refresh();
        }

        public Base NewObject(Type objType)
        {
            // Calls the type's non-public parameterless constructor by reflection and then
            // attaches this broker, so the type must derive from Base and have such a constructor.
            Base obj = objType.InvokeMember(objType.Name, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, null, null, System.Globalization.CultureInfo.InvariantCulture) as Base;
            obj.Broker = this;
            return obj;
        }

        // Internal Methods
        internal void RaiseWorkspaceTimeout(object sender, ref WorkspaceTimeoutEventArgs ea)
        {
            // ea is passed by reference so the caller sees the Action chosen by the handler or set
            // below.
            if (WorkspaceTimeout != null)
            {
                WorkspaceTimeout(sender, ea);
                return;
            }
            s_Logger.Error("No WorkspaceTimeout handler, so indicating to restart workspace.");
            // With no subscriber the default is Abandon, which the log message treats as
            // restarting the workspace.
            ea.Action = WorkspaceTimeoutEventArgs.eActions.Abandon;
        }

        internal string PutObject(Type type, string xml)
        {
            // The metadata type is the class's simple name, e.g. typeof(Library) sends "Library".
            return m_MM.PutObject(type.Name, xml);
        }

        // Method uses the metadata contracts to get the details of the collection contents.
        // For some file metatypes, it also uses file contractsto retrieve additional properties.
        internal void PopulateCollection(Collection collection)
        {
            // Dispatch is by the simple name of the item type; a name not listed throws
            // ArgumentException.
            string itemTypeName = collection.ItemType.Name;
            switch (itemTypeName)
            {
                case "Server":
                    PopulateFromMetadata(collection);
                    // Added after the metadata servers; if metadata already returned a server
                    // named "local", Collection.Add logs the duplicate and keeps the first one.
                    collection.Add(c_LocalName, new Server(c_LocalName, this)); // always add GARRETRAApp
                    break;
                case "OMFolder":
                case "OMCube":
                case "OMDataset":
                case "OMFile":
                case "StoredProcess":
                case "Report":
                case "InformationMap":
                case "EGProject":
                case "SGAWorkspace":
                case "Dashboard":
                case "Indicator":
                case "StMReport":
                case "BIReport":
                case "Group":
                case "Action":
                    PopulateFromMetadata(collection);
                    break;
                case "PrivateOlapServer":
                    // In restrict mode the collection is left empty but Collection.Populate still
                    // marks it populated.
                    if (!m_fRestrictMode)
                        PopulateFromFileProvider(collection);
                    break;
                case "Dataset":
                    ((Library)collection.Parent).PopulateDatasets(collection);
                    break;
                case "Library":
                    // For library collections ItemData holds the origin: Metadata queries the
                    // metadata server, Live and All ask the parent Server, and any other value
                    // adds nothing.
                    switch ((Base.eOrigin)(collection.ItemData))
                    {
                        case Base.eOrigin.Metadata:
                            PopulateFromMetadata(collection);
                            break;
                        case Base.eOrigin.Live:
                        case Base.eOrigin.All:
                            ((Server)collection.Parent).PopulateLibraries(ref collection);
                            break;
                    }
                    break;
                case "Column":
                    // Column collections under any parent other than Dataset stay empty.
                    if (collection.Parent is Dataset)
                        ((Dataset)collection.Parent).PopulateColumns(collection);
                    break;
                case "Folder":
                case "File":
                    Folder folder = collection.Parent as Folder;
                    folder.Populate(folder.Path, collection);
                    break;
                case "BoundFolder":
                    // BoundFolder collections can sit under a Server or another BoundFolder; the
                    // parent's class name picks the loader, and any other parent throws
                    // InvalidOperationException.
                    itemTypeName = collection.Parent.GetType().Name;
                    switch (itemTypeName)
                    {
                        case "Server":
                            ((Server)collection.Parent).PopulateBoundFolders(ref collection);
                            break;
                        case "BoundFolder":
                            ((BoundFolder)collection.Parent).PopulateBoundFolders(ref collection);
                            break;
                        default:
                            throw new InvalidOperationException("Population not supported for requested collection type");
                    }
                    break;
                case "BoundLibrary":
                    ((BoundFolder)collection.Parent).PopulateBoundLibraries(ref collection);
                    break;
                case "BoundDataset":
                    ((BoundLibrary)collection.Parent).PopulateBoundDatasets(ref collection);
                    break;
                default:
                    throw new ArgumentException(string.Format("Object type {0} not supported", collection.ItemType.Name), "collection.ItemType");
            }
        }

        public Root Root
        {
            get { return m_Root; }
        }

        public OMSProvider OMSProvider
        {
            // Null when the broker was built without an OMSProvider.
            get { return (m_MM == null) ? null : m_MM.OMSProvider; }
        }

        public AuthenticationManager AuthenticationManager
        {
            get { return m_AuthMgr; }
        }

        public string ApplicationName
        {
            get;
            set;
        }

        public IDatasetCopy DatasetCopy
        {
            get { return m_iDatasetCopy; }
            set { m_iDatasetCopy = value; }
        }

         public bool RestrictMode
         {
             get { return m_fRestrictMode; }
             set { m_fRestrictMode = value; }
         }

        public string SoftwareComponent
        {
            get { return m_SoftwareComponent; }
            set { m_SoftwareComponent = value; }
        }

        public Server.eLocaleModes ServerLocaleMode
        {
            get;
            set;
        }

        // Internal Properties
        internal MetadataManager MetadataManager
        {
            get { return m_MM; }
        }

        internal GARRETRAObjectManager.ObjectFactoryMulti2 ObjectFactory
        {
            get { return m_ObjectFactory; }
        }

        internal GARRETRAObjectManager.ObjectKeeper ObjectKeeper
        {
            get { return m_ObjectKeeper; }
        }

        internal static eContentService ContentServiceType
        {
            get
            {
                // Read from the "Directory.ContentService" setting on every access and parsed
                // ignoring case, so a value that names no eContentService member throws.
                return (eContentService)Enum.Parse(typeof(eContentService), SystemSettings.Get("Directory.ContentService"), true);
            }
        }

        // IDisposable Implementation
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            s_Logger.DebugFormat("Enter: Dispose({0}). m_fDisposed = {1}", disposing.ToString(), m_fDisposed.ToString());
            // The flag is set before the disposing check, so any second call returns at once.
            if (m_fDisposed) return;

            m_fDisposed = true;

            if (!disposing) return;
            m_Root.Dispose();
            // Cleared only if it still refers to this broker, since a later Broker may have
            // replaced the static.
            if (Action.s_Broker == this) Action.s_Broker = null;
            if (m_MM!=null && m_MM.OMSProvider != null)
            {
                // The provider is not disconnected here; a provider that is still connected is
                // only logged.
                if (m_MM.OMSProvider.IsConnected)
                {
                    s_Logger.Debug("In Broker.Dispose(), but OMSProvider is still connected. OMSProvider should disconnect when DirectoryService is disposed.");
                }
            }
            m_OMCreateSync.Close();
        }

        private void CreateObjectMgr()
        {
            // Runs on the worker thread started by the constructor. The keeper is created and the
            // event set only after the factory is configured, so if a step throws before Set, the
            // constructor's wait ends only at its 5000 ms timeout.
            m_ObjectFactory = new GARRETRAObjectManager.ObjectFactoryMulti2Class();

            // Disable XML attached to exceptions coming from Metdata Service
            m_ObjectFactory.UseXMLInErrorInfo = false;
            // The application name is passed to the factory unless the "Directory.SuppressAppName"
            // setting is "true" in any letter case; a factory without IApplicationNameContext is
            // skipped by the as-cast.
            if (SystemSettings.Get("Directory.SuppressAppName").ToUpper() != "TRUE")
            {
                try
                {
                    GARRETRAObjectManager.IApplicationNameContext iAppNameContext = m_ObjectFactory as GARRETRAObjectManager.IApplicationNameContext;
                    if (iAppNameContext != null)
                        iAppNameContext.ApplicationName = ApplicationName;
                }
                catch (InvalidCastException ex)
                {
                    s_Logger.Warn("Exception caught attempting to set ApplicationName. Suspect the Integration Technologies Client needs updated.\r\n", ex);
                }
            }
            m_ObjectKeeper = new GARRETRAObjectManager.ObjectKeeperClass();
            m_OMCreateSync.Set();
        }

        private void PopulateFromMetadata(Collection collection)
        {
            // Without a MetadataManager the collection gets no items.
            if (m_MM == null) return;

            string typeName = collection.ItemType.Name;
            // Filter slots hold the parent class name, the parent name, ItemData as a string, and
            // a path that is set only for OMBase parents or OMFolder items ("/" at the root) and
            // is null otherwise.
            string[] filter = new string[4];
            filter[0] = collection.Parent.GetType().Name;
            filter[1] = collection.Parent.Name;
            filter[2] = collection.ItemData as string;
            if (collection.Parent is OMBase || typeName == "OMFolder")
                filter[3] = (collection.Parent.NodeType == Base.eNodeType.Root) ? "/" : ((OMBase)collection.Parent).Path;
            List<string> objXML = m_MM.GetObjects(typeName, filter);
            if (objXML == null) return;

            // The type lookup ignores case and throws if no model class of that name exists.
            Type t = m_Assembly.GetType("GARRETRA.EC.Directory.Model." + typeName, true, true);
            object[] args;
            foreach (string xmlStr in objXML)
            {
                Base obj;
                switch (typeName) //Use hash of typeName during loads since names are unique
                {
                    case "Server":
                    case "Library":
                    case "OMFolder":
                    case "OMCube":
                    case "OMDataset":
                    case "OMFile":
                    case "StoredProcess":
                    case "EGProject":
                    case "SGAWorkspace":
                    case "AMOExcelDocument":
                    case "AMOWordDocument":
                    case "AMOPPDocument":
                    case "InformationMap":
                    case "Report":
                    case "Dashboard":
                    case "Indicator":
                    case "StMReport":
                    case "BIReport":
                    case "Group":
                    case "Action":
                        // Each allowed type is built from one XML string plus the collection's
                        // parent through its non-public constructor.
                        args = new object[] { xmlStr, collection.Parent };
                        break;
                    default:
                        var ex = new InvalidOperationException("Create from metadata not supported for requested collection type");
                        ex.Data["className"] = typeName;
                        throw ex;
                }
                obj = t.InvokeMember(typeName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, null, args, System.Globalization.CultureInfo.InvariantCulture) as Base;
                // Items are keyed by the name each new object read from its XML; a repeated name
                // is logged and dropped by Collection.Add.
                collection.Add(obj.Name, obj);
            }
        }

        private void PopulateFromFileProvider(Collection collection)
        {
            string typeName = collection.ItemType.Name;
            string[] filter = new string[4];
            filter[0] = collection.Parent.GetType().Name;
            filter[1] = collection.Parent.Name;
            filter[2] = collection.ItemData as string;
            if (collection.Parent is OMBase || typeName == "OMFolder")
                filter[3] = (collection.Parent.NodeType == Base.eNodeType.Root) ? "/" : ((OMBase)collection.Parent).SBIP;
            List<string> objXML = new FileProvider().GetObjects(typeName, filter);
            if (objXML == null) return;

            // Types are resolved with the assembly's simple name as the namespace prefix.
            Type t = m_Assembly.GetType(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}.{1}", m_AssemblyName, typeName), true, true);
            object[] args;
            foreach (string xmlStr in objXML)
            {
                Base obj;
                switch (typeName)
                {
                    case "PrivateOlapServer":
                        // Private OLAP servers are created under the root node, whatever the
                        // collection's parent is.
                        args = new object[] { xmlStr, m_Root };
                        break;
                    default:
                        throw new InvalidOperationException("Create from file provider not supported for requested collection type: " + typeName);
                }
                obj = t.InvokeMember(typeName, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.CreateInstance, null, null, args, System.Globalization.CultureInfo.InvariantCulture) as Base;
                collection.Add(obj.Name, obj);
            }
        }

        private void OnDMR(object sender, EventArgs e)
        {
            // Handle DMR (Diagnostic Message Receiver) events
            DMRMessage dmrMessage = (DMRMessage)sender;
            // The sender is cast to DMRMessage; listeners receive its text as the sender argument
            // and null args.
            if (NotifyReceived != null)
                NotifyReceived(dmrMessage.Text, null);
        }

        internal void FireStateChange(Base sdsObj)
        {
            if (StateChanged != null)
                StateChanged(sdsObj, null);
        }

        /// <summary>
        /// Converts an SBIP of the form "/A/B/x(T)" into the full-name path that GetObject walks;
        /// null or empty input throws ArgumentNullException, and a missing trailing parenthesised
        /// type throws ArgumentException with the SBIP in Data.
        /// </summary>
        internal static string FullNameFromSBIP(string sbip)
        {
            if (string.IsNullOrEmpty(sbip))
                throw new ArgumentNullException("sbip");

            // Sometimes we pass in a file URI here. Normalize it to an SBIP.
            sbip = OMBase.NormalizeFileSBIP(sbip);

            int index;
            if (!sbip.EndsWith(")", StringComparison.OrdinalIgnoreCase))
            {
                var ex = new ArgumentException("Invalid SBIP syntax");
                ex.Data["sbip"] = sbip;
                throw ex;
            }
            index = sbip.LastIndexOf('(');
            if (index < 0)
            {
                var ex = new ArgumentException("Invalid SBIP syntax");
                ex.Data["sbip"] = sbip;
                throw ex; ;
            }

            // For "/A/B/x(T)" (length 9, '(' at 6): publicType = Substring(7, 1) = "T" and
            // urlString = Substring(0, 6) = "/A/B/x".
            string publicType = sbip.Substring(index + 1, sbip.Length - index - 2);
            string urlString = sbip.Substring(0, sbip.Length - publicType.Length - 2);
            string[] urlElem = urlString.Split(new char[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
            string className = Util.PublicTypeToClassName(publicType);
            StringBuilder fullName = new StringBuilder(string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0}:", className));
            // Every element except the last becomes a folder under "OMFolders", and the last goes
            // under the class's collection name, giving "C:/OMFolders/A/OMFolders/B/N/x" for class
            // C and collection name N.
            for (int i = 0; i < urlElem.Length; i++)
            {
                if (i == urlElem.Length - 1)
                    fullName.AppendFormat("/{0}/{1}", Util.ClassNameToCollectionName(className), urlElem[i]);
                else
                    fullName.AppendFormat("/OMFolders/{0}", urlElem[i]);
            }
            return fullName.ToString();
        }
    }

}
