/*
 * Models one configurable server node and hands out connected workspaces for it. A server is built
 * for the local machine, from XML metadata, or as a copy of a connected server. Workspaces come in
 * two kinds, both held in static dictionaries keyed by server name: one high-priority master per
 * name in s_WSCache, and lower-priority ones from a Pool whose factory is NewWorkspace.
 * NewWorkspace runs PrepareForConnection, then MakeConnection, which calls Connect. Public
 * operations such as file transfers, option lookups and library listing take a workspace, use it,
 * and give it back in a finally block. AttachWorkspace pins one workspace in m_Workspace so nested
 * GetWorkspace calls reuse it until DetachWorkspace. Most shared state is guarded by m_Sync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;

using GARRETRA.EC;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Directory.Model;
using System.Xml;


namespace GARRETRA.EC.Directory.Model
{
  /// <summary>
  /// Tree node for one server. Connection results such as DNS name, encoding and OS come from the
  /// shared ServerState, while configured values come from the constructor that built it.
  /// </summary>
  public class Server : Connectable, IDisposable
  {
    /// <summary>
    /// The numeric values matter: PrepareForConnection casts the level to int for
    /// BridgeEncryptionLevel, and the XML constructor also accepts them as the digits 0, 1 and 2.
    /// </summary>
    public enum eEncryptLevel
    {
      None        = 0,
      Credentials = 1,
      Everything  = 2
    }

    /// <summary>
    /// Reported by ServerState through the FileSystem property.
    /// </summary>
    public enum eFileSystem
    {
      Unknown = 0,
      MVS     = 1,
      Unix    = 2,
      Windows = 3
    }

    /// <summary>
    /// Read case-insensitively from XML with Enum.TryParse, which leaves None when the text does
    /// not parse.
    /// </summary>
    public enum eGridPolicy
    {
      None   = 0,
      Force  = 1,
      Ignore = 2
    }

    /// <summary>
    /// Connect turns each mode into the LOCALE option passed when a workspace is created by logical
    /// name.
    /// </summary>
    public enum eLocaleModes
    {
      MatchApplicationLanguage       = 0,
      MatchWindowsRegionalSetting    = 1,
      LeaveAsConfiguredOnServer      = 2
    }

    public enum eMachineType
    {
      PC = 0,
      UNIX = 1,
      MAINFRAME = 2,
      VMS = 3,
      OTHER = 9
    }
    /// <summary>
    /// COM connects with only the host name; IOM goes through the bridge protocol with port,
    /// encryption, component name, logical name and credentials.
    /// </summary>
    public enum eProtocol
    {
      COM = 0,
      IOM = 1
    }
    /// <summary>
    /// Passed through unchanged to the workspace file service calls.
    /// </summary>
    public enum eTransferMode
    {
      Binary = 0,
      Text = 1
    }

    /// <summary>
    /// Configured host name, used to connect and in log lines; HostName switches to the DNS name
    /// from ServerState once connected.
    /// </summary>
    private string m_HostNameLogical;
    private string m_EncryptAlgorithm;
    /// <summary>
    /// Space-separated list of folder roots that PopulateBoundFolders expands into BoundFolder
    /// entries.
    /// </summary>
    private string m_BoundFolderRoots;
    private string m_LogicalName;
    private string m_ServerComponentName;
    private string m_Port;
    /// <summary>
    /// Holds "name login password" from the last authentication failure; Connect refuses a new
    /// attempt whose string is identical.
    /// </summary>
    private string m_FailedLoginStr;
    /// <summary>
    /// Set only by the copy constructor, so Dispose does nothing on a copy that shares its
    /// ServerState and user objects with the source.
    /// </summary>
    private bool m_fDoNotDispose;
    private bool m_fDisposed;
    private eProtocol m_Protocol;
    private eEncryptLevel m_EncryptLevel;
    private bool m_GridDetected;
    private eGridPolicy m_EGGridPolicy;
    private eGridPolicy m_AMOGridPolicy;
    private ServerState m_ServerState;
    /// <summary>
    /// Workspace pinned by AttachWorkspace; while set, lower-priority GetWorkspace calls return it
    /// and ReturnWorkspace leaves it alone.
    /// </summary>
    private GARRETRAWorkspace m_Workspace;
    private Folder m_UserFolder;
    private Library m_UserLibrary;
    /// <summary>
    /// Becomes true once CreateUserObjects has run, whether or not a user folder could be made;
    /// Disconnect resets it.
    /// </summary>
    private bool m_CreatedUserObjects;
    /// <summary>
    /// Librefs assigned from this client through AssignLibrary, with their mode and options;
    /// GetServerLibraries copies these onto matching live libraries.
    /// </summary>
    private volatile Dictionary<string, ClientLibnameInfo> m_AssignedClientLibraries;
    /// <summary>
    /// Built lazily by the Libraries getter; Refresh clears it to force a rebuild.
    /// </summary>
    private volatile Collection m_Libraries;
    /// <summary>
    /// May hold wildcards that the Folder getter substitutes with the login before resolving the
    /// path on the server.
    /// </summary>
    private string m_FolderRoot = ".";
    private string m_GridInitializationProgram = "";
    /// <summary>
    /// Guards m_Workspace, pool creation and release, connection setup and the lazy library
    /// collection.
    /// </summary>
    private object m_Sync = new object();
    /// <summary>
    /// Guards the check-then-create step for the master workspace in s_WSCache.
    /// </summary>
    private object m_WSCacheSync = new object();
    /// <summary>
    /// Serializes CreateUserObjects so the user folder and library are made at most once per
    /// connection.
    /// </summary>
    private object m_CreateUserObjectsSync = new object();

    /// <summary>
    /// Shared by every server; set through the static TransferMode property.
    /// </summary>
    private static eTransferMode s_TransferMode;
    /// <summary>
    /// Key counter for ObjectKeeper, incremented after each successful connection across all
    /// servers.
    /// </summary>
    private static int s_WSCount;

    private static readonly log4net.ILog s_Logger =
                  log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

    /// <summary>
    /// Local server: host "localhost", COM protocol, no login, and "$" as folder root.
    /// </summary>
    internal Server(string name, Broker broker) :
        base(name, Strings.LocalName, broker.Root, eNodeType.Tree)
    {
      m_Description = Strings.LocalDesc;
      m_HostNameLogical = "localhost";
      m_Protocol = eProtocol.COM;
      m_LoginMode = eLoginMode.None;
      m_FolderRoot = "$";

      m_ServerState = new ServerState();
      m_AssignedClientLibraries = new Dictionary<string, ClientLibnameInfo>();
    }

    /// <summary>
    /// Reads each child element of the last XML node into a field. Elements it does not know are
    /// skipped. HostName, Port and Protocol have no null check, so an empty element throws. Any
    /// exception in the loop becomes MetadataMissing and names the element being read at the time.
    /// </summary>
    internal Server(string xmlStr, Base parent) :
        base(xmlStr, parent, eNodeType.Tree)
    {
      string elementName = null;
      try
      {
        XmlNodeList nodes = m_XML.LastChild.ChildNodes;

        foreach (XmlNode node in nodes)
        {
          elementName = node.Name;
          switch (node.Name)
          {
            case "AMOGridPolicy":
              // On bad text TryParse stores the default, so an unparsable policy becomes None.
              if (node.FirstChild != null)
                Enum.TryParse<Server.eGridPolicy>(node.FirstChild.Value, true, out m_AMOGridPolicy);
              break;
            case "BoundFolderRoots":
              if (node.FirstChild != null)
                m_BoundFolderRoots = node.FirstChild.Value;
              break;
            case "EGGridPolicy":
              if (node.FirstChild != null)
                Enum.TryParse<Server.eGridPolicy>(node.FirstChild.Value, true, out m_EGGridPolicy);
              break;
            case "EncryptAlgorithm":
              if (node.FirstChild != null)
                m_EncryptAlgorithm = node.FirstChild.Value;
              break;
            case "EncryptLevel":
              if (node.FirstChild != null)
              {
                // Upper-cased first, so "all", "Everything" and "2" all map to Everything. Any
                // unlisted text, for example "3", falls to None.
                switch (node.FirstChild.Value.ToUpperInvariant())
                {
                  case "2":
                  case "ALL":
                  case "EVERYTHING":
                    m_EncryptLevel = eEncryptLevel.Everything;
                    break;
                  case "1":
                  case "CREDENTIALS":
                    m_EncryptLevel = eEncryptLevel.Credentials;
                    break;
                  case "0":
                  case "NONE":
                  default:
                    m_EncryptLevel = eEncryptLevel.None;
                    break;
                }
              } else
              {
                m_EncryptLevel = eEncryptLevel.None;
              }
              break;
            case "FolderRoot":
              if (node.FirstChild != null)
                m_FolderRoot = node.FirstChild.Value;
              break;
            case "GridDetected":
              // XmlConvert accepts only "true", "false", "1" or "0"; other text throws and is
              // reported as MetadataMissing for GridDetected.
              if (node.FirstChild != null)
                m_GridDetected = XmlConvert.ToBoolean(node.FirstChild.Value);
              break;
            case "GridInitializationProgram":
              if (node.FirstChild != null)
                m_GridInitializationProgram = node.FirstChild.Value;
              break;
            case "HostName":
              m_HostNameLogical = node.FirstChild.Value;
              break;
            case "LogicalName":
              if (node.FirstChild != null)
                m_LogicalName = node.FirstChild.Value;
              break;
            case "Port":
              m_Port = node.FirstChild.Value;
              break;
            case "Protocol":
              // Enum.Parse without ignoreCase: "IOM" parses, but "iom" throws and surfaces as
              // MetadataMissing.
              m_Protocol = (eProtocol)Enum.Parse(typeof(eProtocol), node.FirstChild.Value);
              break;
            case "ServerComponentName":
              if (node.FirstChild != null)
                m_ServerComponentName = node.FirstChild.Value;
              break;
            default:
              // ignore elements that are not recognized
              break;
          }
        }
      }
      catch 
      {
        // elementName is still null if the failure comes before the first element is read.
        string msg = string.Format(CultureInfo.InvariantCulture,
              "Required metadata [{0}] missing or invalid for {1} [{2}]",
              elementName, this.GetType().Name, m_Name);
        throw new SDSException(eErrorCode.MetadataMissing, msg);
      }

      m_AssignedClientLibraries = new Dictionary<string, ClientLibnameInfo>();
      m_ServerState = new ServerState();
      // The parsed XML is not needed after this, so it is released.
      m_XML = null;   // remove XML
    }

    /// <summary>
    /// Builds a second handle on a connected server. It shares the same ServerState, user folder
    /// and user library objects, but gets its own copy of the client-library dictionary. Because
    /// m_fDoNotDispose is set, disposing the copy leaves the shared statics untouched.
    /// </summary>
    public Server(Server server) : base(server.Name,
                                        server.DisplayName,
                                        server.Parent,
                                        server.NodeType)
    {
      if (!server.IsConnected)
      {
        throw new ArgumentException("Server must be connected for copy constructor.", "server");
      }

      m_AuthDomain = server.m_AuthDomain;
      m_BoundFolderRoots = server.m_BoundFolderRoots;
      m_Description = server.m_Description;
      m_EncryptAlgorithm = server.m_EncryptAlgorithm;
      m_EncryptLevel = server.m_EncryptLevel;
      m_GridDetected = server.m_GridDetected;
      m_EGGridPolicy = server.m_EGGridPolicy;
      m_AMOGridPolicy = server.m_AMOGridPolicy;
      m_GridInitializationProgram = server.m_GridInitializationProgram;
      m_FolderRoot = server.m_FolderRoot;
      m_HostNameLogical = server.m_HostNameLogical;
      m_ID = server.m_ID;
      m_LogicalName = server.m_LogicalName;
      m_Login = server.m_Login;
      m_LoginMode = server.m_LoginMode;
      m_Port = server.m_Port;
      m_Protocol = server.m_Protocol;
      m_ServerComponentName = server.m_ServerComponentName;
      m_ServerState = server.m_ServerState;
      m_CreatedUserObjects = server.m_CreatedUserObjects;
      m_UserFolder = server.m_UserFolder;
      m_UserLibrary = server.m_UserLibrary;
      m_fDoNotDispose = true;

      m_AssignedClientLibraries = new Dictionary<string, ClientLibnameInfo>();
      // ClientLibnameInfo is a struct, so each entry is copied by value into the new dictionary.
      foreach (string key in server.m_AssignedClientLibraries.Keys)
      {
        m_AssignedClientLibraries.Add(key, server.m_AssignedClientLibraries[key]);
      }
    }

    /// <summary>
    /// Assigns a libref through the workspace data service and rebuilds the library list on
    /// success. The workspace is attached for the whole call, so every GetWorkspace call made while
    /// refreshing returns this same workspace.
    /// </summary>
    public void AssignLibrary(string libref, string engine, string path, string options)
    {
      GARRETRA.EC.Utilities.Util.CheckThread();
      GARRETRAWorkspace ws = null;

      try
      {
        ws = GetWorkspace();
        AttachWorkspace(ws);

        GARRETRA.ILibref lref;

        // A new libref is recorded as client-assigned, with its options, before the assignment is
        // attempted. A libref already recorded is deassigned first, so it can be assigned again
        // with the new engine and path.
        if (!m_AssignedClientLibraries.ContainsKey(libref))  // first check for libnames of clients libs
        {
          ClientLibnameInfo libinfo = new ClientLibnameInfo()
          {
            AssignMode = Library.eAssignMode.Client,
            AssignOptions = options,
          };
          m_AssignedClientLibraries.Add(libref, libinfo);
        }
        else
        {
          ws.DataService.DeassignLibref(libref);
        }

        lref = ws.DataService.AssignLibref(libref, engine, path, options);

        // only refresh if we've successfully assigned the libref
        if (lref != null)
        {
          Refresh();
        }

      }
      finally
      {
        // Detaching with true hands the workspace back to the pool. Without this step the next
        // AttachWorkspace would throw "already attached".
        if (ws != null) { DetachWorkspace(true); }
      }
    }

    /// <summary>
    /// Setting the field to null makes the Libraries getter build a new collection under m_Sync.
    /// </summary>
    public override void Refresh()
    {
      m_Libraries = null;
      m_Libraries = Libraries;
    }

    public GARRETRAWorkspace GetWorkspace()
    {
      return GetWorkspace(ePriority.Medium);
    }
    public GARRETRAWorkspace GetWorkspace(ePriority priority)
    {
      return GetWorkspace(priority, true);
    }
    /// <summary>
    /// High priority gives the master workspace for this server name, cached in s_WSCache. It is
    /// replaced when testWorkspace is set and the liveness test fails. Any other priority first
    /// makes sure a master exists without testing it, then returns the attached workspace if there
    /// is one. Otherwise it takes a workspace from the pool.
    /// </summary>
    public GARRETRAWorkspace GetWorkspace(ePriority priority, bool testWorkspace)
    {
      GARRETRAWorkspace ws;

      if (priority == ePriority.High)
      {
        // get a workspace for the master folder and pooling server workspaces
        lock (m_WSCacheSync)
        {
          if (s_WSCache.ContainsKey(this.Name))
          {
            ws = s_WSCache[this.Name];
            // test the workspace
            if (testWorkspace)
            {
              if (!IsWorkspaceAlive(ws, true))
              {
                s_WSCache.TryRemove(this.Name, out ws);
              }
            }
          }
          // Also reached when nothing was cached, so the first request for a name creates the
          // master here.
          if (!s_WSCache.ContainsKey(this.Name))
          {
            ws = NewWorkspace(priority);
            s_WSCache[this.Name] = ws;
          }
        }
        // Read after the lock is left; the entry was either present or just created inside it.
        ws = s_WSCache[this.Name];
      }
      else
      {
        // Obtained first because a pooled workspace is valid only when its ParentWorkspaceID
        // equals this master's identifier.
        GARRETRAWorkspace masterWS = GetWorkspace(ePriority.High, false);

        if (m_Workspace != null)
        {
          return m_Workspace;
        }
        // create the pool
        CreatePool();

        // get a workspace
        ws = s_Pools[m_Name].Get(priority) as GARRETRAWorkspace;
        // test it
        if (!IsWorkspaceAlive(ws, false) ||
            ws.ParentWorkspaceID != masterWS.Workspace.UniqueIdentifier)
        {
          // if bad remove it
          s_Pools[m_Name].Return(ws);
          // A dead workspace, or one spawned by an earlier master, is handed back and then removed
          // from the pool. One more workspace is taken, and that second one is not tested.
          s_Pools[m_Name].Remove(ws);
          // and try again
          ws = s_Pools[m_Name].Get(priority) as GARRETRAWorkspace;
        }

        // only initialize state for a user workspace, and only on the original connection
        lock (m_Sync)
          if (!this.IsConnected)
            m_ServerState.Initialize(ws.Workspace);
      }

      return ws;
    }

    /// <summary>
    /// Safe to call in any finally block: null, the attached workspace, a high-priority master, or
    /// a server whose pool has been released are all ignored.
    /// </summary>
    public void ReturnWorkspace(GARRETRAWorkspace ws)
    {
      // master ws can be ignored
      if (ws != null)
        if (ws != m_Workspace)
          if (ws.Priority != ePriority.High)
            if (s_Pools.ContainsKey(m_Name))
              s_Pools[m_Name].Return(ws);
    }

    /// <summary>
    /// Drops the attached workspace, the user objects and the master, then tells the broker about
    /// the state change and disposes the pool. Clearing m_CreatedUserObjects lets the next
    /// SupportsPooling call create a fresh user folder and library.
    /// </summary>
    public void Disconnect()
    {
      lock (m_Sync)
      {
        if (m_Workspace != null)
          DetachWorkspace(true);
        m_UserFolder = null;
        m_UserLibrary = null;
        // pooling off
        m_CreatedUserObjects = false;

        // need to completely dispose of the workspaces in the pool and remove them
        GARRETRAWorkspace ws;
        // The master is disposed here rather than returned, since ReturnWorkspace never pools
        // high-priority workspaces.
        if (s_WSCache.TryRemove(m_Name, out ws))
          ws.Dispose();

        m_ServerState.Disconnect();
        m_Broker.FireStateChange(this);
        // ReleasePool takes m_Sync again; C# locks are re-entrant on the same thread, so this
        // nested call does not block.
        ReleasePool();
      }
    }

    /// <summary>
    /// Downloads through a pooled workspace and always returns it, even when the transfer throws.
    /// </summary>
    public void GetFile(string remotePath, string localPath, eTransferMode mode)
    {
      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        ws.FileService.GetFile(remotePath, localPath, mode);
      }
      finally { ReturnWorkspace(ws); }
    }

    /// <summary>
    /// Downloads to a new file under the session temp folder and returns its local path. A missing
    /// leading dot is added to the extension: "csv" and ".csv" both give ".csv", and null gives no
    /// extension. The name is a 32-character hex GUID, so repeated calls never collide.
    /// </summary>
    public string GetTempFile(string remotePath, eTransferMode mode, string extension)
    {
      string localPath;

      string itemExtension = "";
      if (extension != null)
      {
        itemExtension = (!extension.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                            ? String.Concat(".", extension)
                            : extension;
      }
      localPath = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}{2}",
                                GARRETRA.EC.Utilities.Util.CurrentSession.TempFolderPath,
                                Guid.NewGuid().ToString("N"),
                                itemExtension);

      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        ws.FileService.GetFile(remotePath, localPath, mode);
      }
      finally
      {
        ReturnWorkspace(ws);
      }
      return localPath;
    }

    /// <summary>
    /// Same naming as GetTempFile, but passes count to GetPartialFile so only part of the remote
    /// file is fetched.
    /// </summary>
    public string GetTempPartialFile(string remotePath, eTransferMode mode, string extension, long count)
    {
      string localPath;

      string itemExtension = "";
      if (extension != null)
      {
        itemExtension = (!extension.StartsWith(".", StringComparison.OrdinalIgnoreCase))
                            ? String.Concat(".", extension)
                            : extension;
      }
      localPath = string.Format(CultureInfo.InvariantCulture, "{0}\\{1}{2}",
                                GARRETRA.EC.Utilities.Util.CurrentSession.TempFolderPath,
                                Guid.NewGuid().ToString("N"),
                                itemExtension);

      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        ws.FileService.GetPartialFile(remotePath, localPath, mode, count);
      }
      finally
      {
        ReturnWorkspace(ws);
      }
      return localPath;
    }

    public void PutFile(string remotePath, string localPath, eTransferMode mode)
    {
      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        ws.FileService.PutFile(remotePath, localPath, mode);
      }
      finally { ReturnWorkspace(ws); }
    }

    /// <summary>
    /// Passing a null remote path lets the file service choose the remote location; its return
    /// value is handed back to the caller.
    /// </summary>
    public string PutTempFile(string localPath, eTransferMode mode)
    {
      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        return ws.FileService.PutFile(null, localPath, mode);
      }
      finally { ReturnWorkspace(ws); }
    }

    public string PathFromFileref(string fileref)
    {
      GARRETRAWorkspace ws = GetWorkspace();
      try
      {
        return ws.FileService.PathFromFileref(fileref);
      }
      finally { ReturnWorkspace(ws); }
    }

    /// <summary>
    /// Each workspace is taken from its own server and returned to that same server. The source
    /// file can live on a different server from this destination.
    /// </summary>
    public void TransferFile(string remotePath, File sourceFile, eTransferMode mode)
    {
      GARRETRAWorkspace sourceWs = sourceFile.Server.GetWorkspace();
      GARRETRAWorkspace destWs = GetWorkspace();
      try
      {
        destWs.FileService.TransferFile(sourceWs.FileService, sourceFile.Path, remotePath, mode);
      }
      finally
      {
        sourceFile.Server.ReturnWorkspace(sourceWs);
        ReturnWorkspace(destWs);
      }
    }

    /// <summary>
    /// Checks the source connection and both paths before taking any workspace, so a bad argument
    /// never takes a pooled workspace.
    /// </summary>
    public void TransferFile(string remotePath, Server sourceServer, string sourcePath, eTransferMode mode)
    {
      if (sourceServer == null || !sourceServer.IsConnected)
      {
        throw new InvalidOperationException("A connection to the source server is required");
      }
      if (string.IsNullOrEmpty(remotePath))
      {
        throw new ArgumentException("A remote path must be supplied");
      }
      if (string.IsNullOrEmpty(sourcePath))
      {
        throw new ArgumentException("A source path must be supplied");
      }
      GARRETRAWorkspace sourceWs = sourceServer.GetWorkspace();
      GARRETRAWorkspace destWs = GetWorkspace();
      try
      {
        destWs.FileService.TransferFile(sourceWs.FileService, sourcePath, remotePath, mode);
      }
      finally
      {
        sourceServer.ReturnWorkspace(sourceWs);
        ReturnWorkspace(destWs);
      }
    }

    /// <summary>
    /// Removes and disposes this name's pool. After this, ReturnWorkspace ignores workspaces from
    /// it, and the next lower-priority GetWorkspace creates a new pool.
    /// </summary>
    public void ReleasePool()
    {
      lock (m_Sync)
      {
        Pool pool;
        if (s_Pools.TryRemove(this.Name, out pool))
          pool.Dispose();
      }
    }

    /// <summary>
    /// Only drops the cache entry; the master workspace removed here is not disposed.
    /// </summary>
    public void RemoveWorkspace()
    {
      GARRETRAWorkspace ws;
      s_WSCache.TryRemove(this.Name, out ws);
    }

    /// <summary>
    /// Deletes the stored login through the broker's authentication manager and clears its result.
    /// </summary>
    public void ResetLogin()
    {
      m_Broker.AuthenticationManager.DeleteLogin(m_Login);
      m_Login.Result = Metadata.Login.eResult.None;
    }

    /// <summary>
    /// ws stays null if GetWorkspace throws; ReturnWorkspace ignores null, so the finally block is
    /// harmless in that case.
    /// </summary>
    public string GetGARRETRASystemOption(string name)
    {
      GARRETRAWorkspace ws = null;
      try
      {
        ws = this.GetWorkspace();
        return ws.GetGARRETRASystemOption(name);
      }
      finally
      {
        this.ReturnWorkspace(ws);
      }
    }

    public string GetGARRETRAMacroValue(string macroVar)
    {
      GARRETRAWorkspace ws = null;
      try
      {
        ws = this.GetWorkspace();
        return ws.GetGARRETRAMacroValue(macroVar);
      }
      finally
      {
        this.ReturnWorkspace(ws);
      }
    }

    /// <summary>
    /// Also the factory given to each Pool by CreatePool. It runs under m_Sync and throws
    /// UserCancel when PrepareForConnection reports a cancelled login.
    /// </summary>
    private GARRETRAWorkspace NewWorkspace(ePriority priority)
    {
      s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "Workspace request for {0}", m_Name));
      s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  AuthDomain: {0}", m_AuthDomain));
      s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Priority:\t {0}", priority));
      lock (m_Sync)
      {
        ConnectionInfo connInfo;
        if (!PrepareForConnection(out connInfo))
        {
          throw new SDSException(eErrorCode.UserCancel, "Canceled by user");
        }
        GARRETRAWorkspace ws;
        // connect directly on an MTA thread, otherwise through a delegate
        if (Thread.CurrentThread.GetApartmentState() == ApartmentState.MTA)
        {
          ws = this.MakeConnection(connInfo, priority);
        }
        else
        {
          Func<ConnectionInfo, ePriority, GARRETRAWorkspace> NewWS = MakeConnection;
          IAsyncResult ar = NewWS.BeginInvoke(connInfo, priority, null, null);
          ws = NewWS.EndInvoke(ar);
        }

        // keep track of what server spawned this workspace
        if (priority != ePriority.High)
          ws.ParentWorkspaceID = this.GetWorkspace(ePriority.High).Workspace.UniqueIdentifier;
        else
          ws.ParentWorkspaceID = null;

        return ws;
      }
    }

    /// <summary>
    /// Named COM result codes used when classifying connection failures.
    /// </summary>
    const uint c_AccessDenied = 0x80070005;
    const uint c_BridgeCredentials = 0x8004210A;
    const uint c_DomainMismatch = 0x8004210C;
    const uint c_LoginFailure = 0x8007052E;
    const uint c_PasswordExpired = 0x80070532;
    const uint c_ReadError = 0x80042001;
    const uint c_AuthenticationFailure = 0x80042002;

    /// <summary>
    /// Turns two specific COM error codes into a ConnectionLost SDSException by throwing. For every
    /// other exception it returns false, so callers go on to their own error handling.
    /// </summary>
    internal static bool IsConnectionException(Exception ex)
    {
      COMException comEx = ex as COMException;
      if (comEx != null)
      {
        if (comEx.ErrorCode == unchecked((int)0x800706BA) ||
            comEx.ErrorCode == unchecked((int)0x80010108))
        {
          throw new SDSException(eErrorCode.ConnectionLost, comEx.Message);
        }
      }

      return false;
    }

    /// <summary>
    /// The cast to uint lets the signed ErrorCode be compared with the unsigned hex constants. Five
    /// of the codes count as authentication errors.
    /// </summary>
    private static bool IsAuthenticationError(COMException ex)
    {
      switch ((uint)ex.ErrorCode)
      {
        case c_AccessDenied:
        case c_BridgeCredentials:
        case c_DomainMismatch:
        case c_LoginFailure:
        case c_PasswordExpired:
          return true;
        default:
          return false;
      }
    }

    /// <summary>
    /// Creates the raw workspace and wraps it. On the first connection it also fills ServerState
    /// and notifies the broker. Lower-priority workspaces then run the autoexec code. GetAutoexec
    /// reads UserLibrary, which makes the user folder and library on first use and throws
    /// NoPoolingSupport when none could be made.
    /// </summary>
    private GARRETRAWorkspace MakeConnection(ConnectionInfo connInfo, ePriority priority)
    {
      GARRETRA.IWorkspace iws = Connect(connInfo);
      // Connect gives null when the user cancelled while it was pending.
      if (iws == null)
        throw new SDSException(eErrorCode.UserCancel, "Canceled by user");
      // only store server state on first connection
      if (!this.IsConnected)
      {
        m_ServerState.Initialize(iws);
        m_Broker.FireStateChange(this);
      }

      GARRETRAWorkspace ws = new GARRETRAWorkspace(iws, priority, this);
      // set up limited autoexec on all but high priority
      if (priority != ePriority.High)
      {
        ws.Submit(GetAutoexec());
      }
      ws.SetGARRETRANamingOptions(SystemSettings.Get("Session.ValidVarName"), SystemSettings.Get("Session.ValidMemName"));

      return ws;
    }

    /// <summary>
    /// Throws if a workspace is already attached; nesting is not allowed. A null argument attaches
    /// a workspace taken through GetWorkspace.
    /// </summary>
    internal void AttachWorkspace(GARRETRAWorkspace ws)
    {
      lock (m_Sync)
      {
        if (m_Workspace != null)
          throw new InvalidOperationException("A workspace is already attached");

        m_Workspace = (ws == null ? GetWorkspace() : ws);
      }
    }
    /// <summary>
    /// Clears the attachment first and then optionally returns the workspace. Because m_Workspace
    /// is already null, ReturnWorkspace will not skip it as the attached one.
    /// </summary>
    internal void DetachWorkspace(bool fReturn)
    {
      lock (m_Sync)
      {
        if (m_Workspace == null)
          throw new InvalidOperationException("A workspace is not attached");
        var ws = m_Workspace;
        m_Workspace = null;
        if (fReturn)
          ReturnWorkspace(ws);
      }
    }

    /// <summary>
    /// Counts a workspace as alive if reading LanguageService.Async succeeds; any exception counts
    /// as dead. The synchronous path checks the calling thread first. The asynchronous path runs
    /// the test on the thread pool and waits forever for a master, or 30000 ms for other
    /// workspaces. A timeout returns false while the test keeps running in the background.
    /// </summary>
    private bool IsWorkspaceAlive(GARRETRAWorkspace sws, bool fAsync)
    {
      Func<GARRETRA.IWorkspace, bool> testWS = (GARRETRA.IWorkspace ws) =>
      {
        try
        {
          // touch a property to make sure the workspace responds
          bool isAsync = ws.LanguageService.Async;
          isAsync.GetHashCode();
          s_Logger.Debug("IsWorkspaceAlive() - Test succeeded.");
          return true;
        }
        catch (Exception ex)
        {
          s_Logger.Error("IsWorkspaceAlive() - Test failed", ex);
          return false;
        }
      };

      if (!fAsync)
      {
        GARRETRA.EC.Utilities.Util.CheckThread();
        return testWS(sws.Workspace);
      }

      IAsyncResult ar = testWS.BeginInvoke(sws.Workspace, null, null);
      int timeout = (sws.Priority == ePriority.High ? Timeout.Infinite : 30000);
      if (!ar.AsyncWaitHandle.WaitOne(timeout))
        return false;
      return testWS.EndInvoke(ar);
    }

    /// <summary>
    /// Before connecting this is the configured host; after connecting it is the DNS name reported
    /// by the server.
    /// </summary>
    public string HostName
    {
      get
      {
        if (IsConnected)
          return HostNamePhysical;
        else
          return HostNameLogical;
      }
    }

    private string HostNameLogical
    {
      get { return m_HostNameLogical; }
    }
    private string HostNamePhysical
    {
      get { return m_ServerState.DNSName; }
    }

    public string Port
    {
      get { return m_Port; }
      set { m_Port = value; }
    }

    public string EncryptionAlgorithm
    {
      get { return m_EncryptAlgorithm; }
      set { m_EncryptAlgorithm = value; }
    }

    public string FolderRoot
    {
      get { return m_FolderRoot; }
      set { m_FolderRoot = value; }
    }

    public string BoundFolderRoots
    {
      get { return m_BoundFolderRoots; }
      set { m_BoundFolderRoots = value; }
    }

    /// <summary>
    /// Returns a new collection on each read, so bound folders are listed again every time.
    /// </summary>
    public Collection BoundFolders
    {
      get
      {
        return new Collection(Strings.BoundLibraries, typeof(BoundFolder), null,
                              this, eNodeType.Tree, true, false);
      }
    }

    /// <summary>
    /// Splits the roots on single spaces and substitutes the login user id and password into each
    /// one. The upper-cased result becomes both name and path of a BoundFolder, keyed in the
    /// collection by that name.
    /// </summary>
    internal void PopulateBoundFolders(ref Collection collection)
    {
      if (string.IsNullOrEmpty(m_BoundFolderRoots))
        return;

      string[] boundFolders = m_BoundFolderRoots.Split(' ');
      foreach (string folderRoot in boundFolders)
      {
        var sb = new StringBuilder(folderRoot);
        Util.WildcardSubstitute(sb, m_Login.Userid, m_Login.Password,
                                    m_Login.Userid, m_Login.Password);
        var b = new BoundFolder(sb.ToString().ToUpperInvariant(), this, this, sb.ToString().ToUpperInvariant());
        collection.Add(b.Name, b);
      }
    }

    public string LogicalName
    {
      get { return m_LogicalName; }
    }

    /// <summary>
    /// Driven entirely by the shared ServerState, so a copy made by the copy constructor reports
    /// the same state as its source.
    /// </summary>
    public bool IsConnected
    {
      get { return m_ServerState.IsConnected; }
    }

    public ConnectionState.eConnectStatus GridConnectionStatus 
    {
      get { return m_ServerState.GridConnectStatus; }
      // Writes only when the status actually changes.
      set { if (m_ServerState.GridConnectStatus != value) m_ServerState.GridConnectStatus = value; }
    }

    /// <summary>
    /// Takes effect only while a connection is pending. Connect checks for Canceled after the
    /// workspace is created, closes it and returns null, and MakeConnection turns that into
    /// UserCancel.
    /// </summary>
    public void Cancel()
    {
      if (m_ServerState.ConnectStatus == ConnectionState.eConnectStatus.Pending)
      {
        m_ServerState.ConnectStatus = ConnectionState.eConnectStatus.Canceled;
      }
    }

    /// <summary>
    /// Compares the server encoding case-insensitively against the two spellings "UTF-8" and
    /// "UTF8".
    /// </summary>
    public bool IsUnicode
    {
      get
      {
        if (this.Encoding.Equals("UTF-8", StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
        if (this.Encoding.Equals("UTF8", StringComparison.OrdinalIgnoreCase))
        {
          return true;
        }
        return false;
      }
    }

    public eGridPolicy EGGridPolicy
    {
      get { return m_EGGridPolicy; }
    }
    public eGridPolicy AMOGridPolicy
    {
      get { return m_AMOGridPolicy; }
    }
    public string GridInitializationProgram
    {
      get { return m_GridInitializationProgram; }
    }

    public TimeSpan TimeOffset { get { return m_ServerState.TimeOffset; } }

    /// <summary>
    /// Each read borrows a workspace to resolve the substituted folder root into a server path. It
    /// returns a new Folder whose name is the substituted root and whose date is DateTime(0).
    /// </summary>
    public Folder Folder
    {
      get
      {
        var ws = GetWorkspace();
        try
        {
          // substitute user ID and folder names into the folder root
          var sb = new StringBuilder(m_FolderRoot);
          Util.WildcardSubstitute(sb, m_Login.Userid, m_Login.Password,
                                      m_Login.Userid, m_Login.Password);
          string path = ws.FileService.ResolveRootPath(sb.ToString());

          // our current folder
          return new Folder(sb.ToString(), this, path, new DateTime(0));
        }
        finally
        {
          ReturnWorkspace(ws);
        }
      }
    }

    /// <summary>
    /// Reading SupportsPooling runs CreateUserObjects if needed. The getter throws NoPoolingSupport
    /// when no user folder could be made.
    /// </summary>
    public Folder UserFolder
    {
      get
      {
        if (!SupportsPooling)
          throw new SDSException(eErrorCode.NoPoolingSupport, "The active server does not support workspace pooling.");
        return m_UserFolder;
      }
    }
    /// <summary>
    /// Wraps the stored user library in a new Library on every read.
    /// </summary>
    public Library UserLibrary
    {
      get
      {
        if (!SupportsPooling)
          throw new SDSException(eErrorCode.NoPoolingSupport, "The active server does not support workspace pooling.");
        return new Library(this, m_UserLibrary);
      }
    }

    /// <summary>
    /// Double-checked creation. The volatile field lets readers outside the lock see a collection
    /// that is fully built.
    /// </summary>
    public Collection Libraries
    {
      get
      {
        if (m_Libraries == null)
        {
          lock (m_Sync)
          {
            if (m_Libraries == null)
              m_Libraries = new Collection("Libraries", typeof(Library), eOrigin.All, this, eNodeType.Branch, true, false);
          }
        }
        return m_Libraries;
      }
    }

    /// <summary>
    /// Creates the pool for this name on first use, so the lookup that follows cannot miss.
    /// </summary>
    public Pool Pool
    {
      get
      {
        // create the pool
        CreatePool();
        return s_Pools[m_Name];
      }
    }

    /// <summary>
    /// Static and shared by every server. Setting it always raises TransferModeChanged with a null
    /// sender, even when the value does not change.
    /// </summary>
    public static eTransferMode TransferMode
    {
      get { return s_TransferMode; }
      set
      {
        s_TransferMode = value;
        if (TransferModeChanged != null)
        {
          TransferModeChanged(null, new EventArgs());
        }
      }
    }
    public static EventHandler TransferModeChanged;

    /// <summary>
    /// Static, starting at c_DefaultBufferSize, 32767.
    /// </summary>
    public static int TransferBufferSize
    {
      get { return s_TransferBufferSize; }
      set { s_TransferBufferSize = value; }
    }
    const int c_DefaultBufferSize = 32767;
    private static int s_TransferBufferSize = c_DefaultBufferSize;

    /// <summary>
    /// The only server-state property here that refuses to answer before a connection exists.
    /// </summary>
    public string GARRETRAVersion
    {
      get
      {
        if (!this.IsConnected)
        {
          throw new InvalidOperationException("A server connection is required");
        }
        return m_ServerState.GARRETRAVersion;
      }
    }
    public string GARRETRAVersionLong
    {
      get { return m_ServerState.GARRETRAVersionLong; }
    }
    public string ServicePackLevel
    {
      get { return m_ServerState.ServicePackLevel; }
    }
    public string Encoding
    {
      get { return m_ServerState.Encoding; }
    }
    public string OSName
    {
      get { return m_ServerState.OSName; }
    }
    public string OSFamily
    {
      get { return m_ServerState.OSFamily; }
    }
    public string OSVersion
    {
      get { return m_ServerState.OSVersion; }
    }
    public string JobOrProcessID
    {
      get { return m_ServerState.JobOrProcessID; }
    }
    public string ServerUserID
    {
      get { return m_ServerState.ServerUserID; }
    }
    public string ClientUserID
    {
      get { return m_ServerState.ClientUserID; }
    }
    public string ModelName
    {
      get { return m_ServerState.ModelName; }
    }
    public string ModelNumber
    {
      get { return m_ServerState.ModelNumber; }
    }
    public string SerialNumber
    {
      get { return m_ServerState.SerialNumber; }
    }
    public int CPUCount
    {
      get { return m_ServerState.CPUCount; }
    }
    public string DNSName
    {
      get { return m_ServerState.DNSName; }
    }
    public char PathDelimiter
    {
      get { return m_ServerState.PathDelimiter; }
    }
    public eFileSystem FileSystem
    {
      get { return m_ServerState.FileSystem; }
    }

    /// <summary>
    /// Merges metadata libraries with the libraries live on the server. A metadata library found
    /// live gets the Live origin added and takes its temp and read-only flags from the server. A
    /// metadata library not found live is kept only if its assign mode is not Server. Live
    /// libraries with no metadata entry are added last.
    /// </summary>
    internal void PopulateLibraries(ref Collection collection)
    {
      // create a temporary collection of all actively-connected and metadata libraries
      var tempCollection = new Collection("temp", typeof (Library), Base.eOrigin.Metadata, this,
        Base.eNodeType.Branch, true, false);
      
        // determine if this collection has already been populated, simply return if so
      if ((eOrigin) collection.ItemData == eOrigin.Metadata)
      {
        collection = tempCollection;
        return;
      }

      // get a list of all the live libraries
      Dictionary<String, Library> liveLibraries = GetServerLibraries();

      //foreach metadata library that connects to this server
      foreach (Library libraryMetadata in tempCollection)
      {
        // locate the library in the active libraries list (dictionary)
        if (liveLibraries.ContainsKey(libraryMetadata.Libref))
        {
          Library liveLibrary = liveLibraries[libraryMetadata.Libref];
              
          // remove us from the list of active libraries
          liveLibraries.Remove(libraryMetadata.Libref);

          // mixture of both
          libraryMetadata.Origin |= eOrigin.Live;

          // because we don't store the engine or its options in metadata and we don't track engine up dates
          // the metadata engine override things, but we take the actual engine if both are present and META
          if (string.Compare(liveLibrary.Engine, "META", StringComparison.OrdinalIgnoreCase) != 0
            || string.IsNullOrEmpty(libraryMetadata.Engine))
          {
            libraryMetadata.Engine = liveLibrary.Engine;                   
          }
          
          // we take whatever the server tells us about the library status as fact
          libraryMetadata.IsTemp = liveLibrary.IsTemp;
          libraryMetadata.IsReadOnly = liveLibrary.IsReadOnly;

          // add the metadata object to the new collection
          collection.Add(libraryMetadata.Name, libraryMetadata);
        }
        else
        {
          // if the library is assigned locally we add it in
          if (libraryMetadata.AssignMode != Library.eAssignMode.Server)
          {
            collection.Add(libraryMetadata.Name, libraryMetadata);
          }
        }
      }

      // now all the remaining libraries in the actively-connected list are
      // the live libraries that are not defined elsewhere
      foreach (Library liveLibrary in liveLibraries.Values)
      {
        collection.Add(liveLibrary.Name, liveLibrary);
      }
    }

    /// <summary>
    /// Runs a query over an OleDb connection bound to a workspace by its ID, and builds one Library
    /// per libref. A libref with several levels has its paths joined in ascending level order.
    /// </summary>
    private Dictionary<String, Library> GetServerLibraries()
    {
      const string libnameLevelSeperator = ", ";
      
      GARRETRA.EC.Utilities.Util.CheckThread();
      Dictionary<string, Library> beLibraries = new Dictionary<string, Library>();

      string libref = null;
      GARRETRAWorkspace ws = null;
      OleDbConnection oleDbConn = null;

      try
      {
        ws = GetWorkspace();

        // compatible with V9.3
      const string query =
            "select distinct libname, engine, path, level, readonly, temp from " +
            "sashelp.vlibnam";

          s_Logger.InfoFormat("PopulateLibraries using V9 compatible query on \"{0}\"", m_Name);

        // Establish the OleDb connection
        oleDbConn = new OleDbConnection("Provider=garretra.iomprovider.1; GARRETRA Workspace ID=" + ws.ID);
        oleDbConn.Open();
        Dictionary<string, SortedList<double, string>> librefLevelsMap = new Dictionary<string, SortedList<double, string>>();

        // execute the query
        OleDbCommand oleDbCmd = new OleDbCommand(query, oleDbConn);
        // CloseConnection makes closing the reader also close the OleDb connection.
        OleDbDataReader oleDbReader = oleDbCmd.ExecuteReader(CommandBehavior.CloseConnection);
        {
          try
          {
            while (oleDbReader.Read())
            {
              libref = oleDbReader["libname"].ToString();

              // This libref is skipped and never appears among the live libraries.
              if (libref.Equals("SASCATCA", StringComparison.InvariantCultureIgnoreCase))
              {
                s_Logger.Debug("Skipping SASCATCA library.");
                continue;
              }

              string path = oleDbReader["path"].ToString();
              double level = (double)oleDbReader["level"];

              // needed in case of duplicates where the path concatenated together
              if (beLibraries.ContainsKey(libref))
              {
                SortedList<double, string> levelMap = librefLevelsMap[libref];
                // add libref level pair 
                levelMap.Add(level, path);
              }
              else
              {
                // A failure building one library is logged and that row is dropped, while the
                // remaining rows are still read.
                try
                {
                  Library newLibrary = new Library(this, libref);
                  
                  newLibrary.ServerName = this.m_Name;
                  newLibrary.Engine = oleDbReader["engine"].ToString();
                  newLibrary.Path = path; 

                  SortedList<double, string> levelMap = new SortedList<double, string>();
                  levelMap.Add(level, path);
                  librefLevelsMap.Add(libref, levelMap);

                  newLibrary.Origin = Base.eOrigin.Live;
                  // The value is lower-cased and matched against "yes" in four languages; any
                  // other text counts as false.
                  newLibrary.IsReadOnly = new string[] { "yes", "oui", "sì", "tak" }.Contains(
                    oleDbReader["readonly"].ToString().ToLower());
                  newLibrary.IsTemp = new string[] { "yes", "oui", "sì", "tak" }.Contains(
                    oleDbReader["temp"].ToString().ToLower());

                  if (m_AssignedClientLibraries.ContainsKey(libref))
                  {
                    newLibrary.AssignMode = m_AssignedClientLibraries[libref].AssignMode;
                    newLibrary.Options = m_AssignedClientLibraries[libref].AssignOptions;
                  }

                  beLibraries.Add(libref, newLibrary);
                }
                catch (Exception ex)
                {
                  s_Logger.Error(String.Format(CultureInfo.InvariantCulture, "Error setting up library {0}", libref), ex);
                }
              }
              
            }
          }
          finally
          {
            oleDbReader.Close();
            // Runs even when reading stops early. For example, levels 1 "/a" and 2 "/b" for one
            // libref give the path "/a, /b"; a single level keeps the path already set.
            foreach (string librefKey in librefLevelsMap.Keys)
            {
              SortedList<double, string> levelMap = librefLevelsMap[librefKey];
              
              // if more than one value found for libref, all will need concatenated with the ", " delimiter in the same order as it is at server-level
              if (!(levelMap.Count <= 1))
              {
                string fullLibrefPath = string.Empty;
                
                for (int libLevel = 0; libLevel < levelMap.Count; libLevel++)
                {
                  if (libLevel > 0)
                    fullLibrefPath += libnameLevelSeperator;

                  fullLibrefPath += levelMap.Values[libLevel];
                }
                
                beLibraries[librefKey].Path = fullLibrefPath;
              }
            }
          }
        }
      }
      catch (Exception ex)
      {
        // libref holds the last libref read, which helps locate the failing row in the log.
        string msg = string.Format(CultureInfo.InvariantCulture,
                                   "PopulateLibraries(): Libref = {0}", libref);

        s_Logger.Error(msg, ex);
        // IsConnectionException throws ConnectionLost for its two codes and otherwise returns
        // false, so every other failure leaves as a GARRETRAOperation error.
        if (!IsConnectionException(ex))
          throw new SDSException(eErrorCode.GARRETRAOperation, ex);
      }
      finally
      {
        if (oleDbConn != null)
          oleDbConn.Close();
        // ReturnWorkspace ignores a null or attached workspace, so this is safe if GetWorkspace
        // failed or AssignLibrary attached the workspace.
        ReturnWorkspace(ws);
      }
      return beLibraries;
    }

    /// <summary>
    /// Per-libref record of how a client-side assignment was made and with which options.
    /// </summary>
    internal struct ClientLibnameInfo
    {
      public Library.eAssignMode AssignMode;
      public string AssignOptions;
    }

    /// <summary>
    /// Fills the connection definition from this server's settings. It returns false only when
    /// PreLogin declines, which NewWorkspace reports as a user cancel.
    /// </summary>
    private bool PrepareForConnection(out ConnectionInfo connInfo)
    {
      connInfo = new ConnectionInfo();
      // define server connection parameters
      connInfo.serverDef = new GARRETRAObjectManager.ServerDefClass();
      connInfo.serverDef.ServiceName = "";

      connInfo.GARRETRALogin = new GARRETRAObjectManager.LoginDefClass();
      connInfo.GARRETRALogin.Name = m_Name;
      connInfo.GARRETRALogin.DomainName = (m_AuthDomain == null ? "" : m_AuthDomain);

      // When a metadata manager is present, its connection is passed on. Its user and password are
      // added as a second login only for user/password authentication.
      if (m_Broker.MetadataManager != null)
      {
        Directory.Metadata.OMSProvider oms = m_Broker.MetadataManager.OMSProvider;
        connInfo.iOMI = oms.Connection as SASOMI.IOMI;
        if (oms.AuthType == Directory.Metadata.Provider.eAuthType.UserPassword)
        {
          connInfo.OMRLogin = new GARRETRAObjectManager.LoginDefClass();
          connInfo.OMRLogin.Name = oms.HostName;
          connInfo.OMRLogin.LoginName = oms.Userid;
          connInfo.OMRLogin.Password = oms.Password;
        }
      }

      switch (m_Protocol)
      {
        case eProtocol.COM:
                connInfo.serverDef.Protocol = GARRETRAObjectManager.Protocols.ProtocolCOM;
          connInfo.serverDef.MachineDNSName = m_HostNameLogical;
          break;

        case eProtocol.IOM:
                connInfo.serverDef.Protocol = GARRETRAObjectManager.Protocols.ProtocolBridge;
          connInfo.serverDef.MachineDNSName = m_HostNameLogical;
                // Convert.ToInt32 gives 0 for a null port and throws FormatException for
                // non-numeric text.
                connInfo.serverDef.Port = Convert.ToInt32(m_Port, CultureInfo.InvariantCulture);
          connInfo.serverDef.BridgeEncryptionLevel = (int)m_EncryptLevel;
          connInfo.serverDef.BridgeEncryptionAlgorithm = (m_EncryptAlgorithm != null ? m_EncryptAlgorithm : "");

          connInfo.serverDef.Name = (m_ServerComponentName != null ? m_ServerComponentName : "");
          connInfo.serverDef.LogicalName = m_LogicalName;
                
          // IWA uses the Negotiate security package and sends no user id or password. Other login
          // modes go through PreLogin, which may fill m_Login.
          if (m_LoginMode == eLoginMode.IWA)
          {
            connInfo.serverDef.BridgeSecurityPackage = "Negotiate";
          }
          else
          {
            // use the credentials cache?
            if (!PreLogin(ref m_Login))
              return false;

            connInfo.GARRETRALogin.LoginName = (m_Login.Userid == null ? "" : m_Login.Userid);
            connInfo.GARRETRALogin.Password = (m_Login.Password == null ? "" : m_Login.Password);
          }

          break;
        default:
          break;
      }
      return true;
    }

    /// <summary>
    /// Bundle of server definition, logins and metadata connection that PrepareForConnection builds
    /// and Connect consumes.
    /// </summary>
    internal struct ConnectionInfo
    {
      public GARRETRAObjectManager.ServerDef serverDef;
      public GARRETRAObjectManager.LoginDef GARRETRALogin;
      public GARRETRAObjectManager.LoginDef OMRLogin;
      public SASOMI.IOMI iOMI;
    }

    /// <summary>
    /// Creates the raw workspace, by server definition when there is no logical name or by logical
    /// name otherwise. On the way it handles cancellation, failed-login retries and the locale
    /// option. COM errors with an authentication code become Authentication errors. Every other
    /// failure becomes a Connection error, and the status goes back to None in both cases.
    /// </summary>
    private GARRETRA.IWorkspace Connect(ConnectionInfo connInfo)
    {
      GARRETRA.EC.Utilities.Util.CheckThread();
      GARRETRA.IWorkspace iWorkspace = null;

      // set the status here to pending
      if (m_ServerState.ConnectStatus != ConnectionState.eConnectStatus.Connected)
      {
        m_ServerState.ConnectStatus = ConnectionState.eConnectStatus.Pending;
      }

      // string that represents the credentials
      string myLoginStr =
        !String.IsNullOrEmpty(connInfo.GARRETRALogin.LoginName)
          ? string.Format(CultureInfo.InvariantCulture, "{0} {1} {2}", this.Name, connInfo.GARRETRALogin.LoginName, connInfo.GARRETRALogin.Password)
          : null;

      try
      {
        // if we have this connection cached in a failed state, check to see if
        // the connection attempt is the same
        if (!String.IsNullOrEmpty(m_FailedLoginStr))
        {
          // The InvalidOperationException thrown here is caught by the general catch below and
          // reported as a Connection error.
          if (myLoginStr == m_FailedLoginStr)
            throw new InvalidOperationException("Connection retry attempted with previously failed login");
        }

        m_Broker.ObjectFactory.UseXMLInErrorInfo = false;

        string opts = String.Empty;

        // prepare locale
        if (m_Broker.ServerLocaleMode == eLocaleModes.MatchApplicationLanguage)
        {
          CultureInfo culture = CultureInfo.CurrentUICulture;
          if (culture.IsNeutralCulture && culture.TwoLetterISOLanguageName.Equals(CultureInfo.CurrentCulture.TwoLetterISOLanguageName))
          {
            culture = CultureInfo.CurrentCulture;
          }
          opts = string.Format(CultureInfo.InvariantCulture, "LOCALE={0}", culture);
        }
        else if (m_Broker.ServerLocaleMode == eLocaleModes.MatchWindowsRegionalSetting)
        {
          opts = string.Format(CultureInfo.InvariantCulture, "LOCALE={0}", CultureInfo.CurrentCulture);
        }
        else if (m_Broker.ServerLocaleMode == eLocaleModes.LeaveAsConfiguredOnServer)
        {
          opts = "LOCALE=SERVER";
        }

        string loginUser;
        if (m_LoginMode == eLoginMode.IWA)
        {
          loginUser = System.Environment.UserName;
        }
        else
        {
          loginUser = connInfo.GARRETRALogin.LoginName;
        }

       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "Attempting connection to {0}", m_Name));
       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Machine: {0}@{1}", m_HostNameLogical, m_Port));
       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  LogicalName: {0}", m_LogicalName));
       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  IOM options: {0}", opts));
       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  LoginMode: {0}", m_LoginMode));
       s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Login: Authdomain = {0}, User = {1}", m_AuthDomain, loginUser));

       // This branch passes m_Login credentials and does not pass opts, so the locale option
       // applies only to the logical-name branch.
       if (this.LogicalName == null)
       {
         iWorkspace = (GARRETRA.IWorkspace)m_Broker.ObjectFactory.CreateObjectByServer(
           m_Name, true, connInfo.serverDef, m_Login.Userid, m_Login.Password);
       }
       else
       {
         iWorkspace = (GARRETRA.IWorkspace)m_Broker.ObjectFactory.CreateObjectByLogicalNameAndLogins(
           m_Name, true, connInfo.iOMI, m_LogicalName, connInfo.OMRLogin, connInfo.GARRETRALogin, opts);
       }

       // cancellation while we were waiting?
       if (m_ServerState.ConnectStatus == ConnectionState.eConnectStatus.Canceled)
       {
         m_ServerState.ConnectStatus = ConnectionState.eConnectStatus.None;
         iWorkspace.Close();
         return null;
       }
       
       // Cache this connection
       m_Broker.ObjectKeeper.AddObject(s_WSCount++, 
         this.m_Name, iWorkspace);

        // mark this login as success
        m_Login.Result = Directory.Metadata.Login.eResult.Success;
        m_FailedLoginStr = null;
        s_Logger.Info("Connection successful");
      }
      catch (COMException comEx)
      {
        if (s_Logger.IsErrorEnabled)
        {
          s_Logger.Error(String.Format("Connection failed to {0}:{1}\r\n",
            m_HostNameLogical, m_Port), comEx);
        }
        m_ServerState.ConnectStatus = ConnectionState.eConnectStatus.None;

        // The failed login string is stored so that an identical retry is refused before
        // contacting the server. An expired password adds DomainLoginRequired as the detail code.
        if (IsAuthenticationError(comEx))
        {
          // mark this connection as failed and record the login so we can tell
          // the login is the same if we try again
          m_Login.Result = Metadata.Login.eResult.Failure;
          m_FailedLoginStr = myLoginStr;

          throw new SDSException(
            eErrorCode.Authentication, // main error code
            (comEx.ErrorCode == unchecked((int)c_PasswordExpired) ? eDetailCode.DomainLoginRequired : eDetailCode.None),  // additional code information
            comEx);   // inner exception
        }
        else
        {
          throw new SDSException(eErrorCode.Connection, comEx);
        }
      }
      catch (Exception ex)
      {
        if (s_Logger.IsErrorEnabled)
        {
          s_Logger.Error(String.Format("Connection failed to {0}:{1}\r\n",
            m_HostNameLogical, m_Port), ex);
        }
        m_ServerState.ConnectStatus = ConnectionState.eConnectStatus.None;
        throw new SDSException(eErrorCode.Connection, ex);
      }
      finally
      {
        // Runs on success and failure alike, so a cached login is always handed back to PostLogin.
        if (m_LoginMode == eLoginMode.Cache)
          PostLogin(ref m_Login);
      }

      return iWorkspace;
    }

    /// <summary>
    /// Builds startup code from the embedded resource if it exists, then a libname statement for
    /// the user library, then the server's own options when they are set.
    /// </summary>
    private string GetAutoexec()
    {
      var sb = new StringBuilder();

      string resource = String.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}",
                                      "GARRETRA.EC.Directory", "Sascode", "autoexec.garretra");
      var strm = this.GetType().GetTypeInfo().Assembly.GetManifestResourceStream(resource);
      if (strm != null)
      {
        using (var sr = new StreamReader(strm))
        {
          sb.AppendLine(sr.ReadToEnd());
        }
      }

      // define scratch library
      sb.AppendLine(String.Format(CultureInfo.InvariantCulture, @"libname {0} BASE '{1}';",
                                  UserLibrary.Libref, UserLibrary.Path));

      sb.AppendLine();
      if (!String.IsNullOrEmpty(m_Options))
      {
        sb.AppendLine(m_Options);
        sb.AppendLine();
      }

      return sb.ToString();
    }

    /// <summary>
    /// Asks the master workspace for the server temp path and creates a uniquely named "EC_"
    /// directory there. That directory holds the user folder and a "UL" user library. On a z/OS
    /// server whose temp path has no '/' or '\' nothing is created, so m_UserFolder stays null and
    /// SupportsPooling reports false.
    /// </summary>
    private void CreateUserObjects()
    {
      GARRETRA.EC.Utilities.Util.CheckThread();

      // The flag is checked without the lock first for speed, and again under it, since it is set
      // only after the work is done.
      if (m_CreatedUserObjects)
        return;
      lock (m_CreateUserObjectsSync)
      {
        if (m_CreatedUserObjects)
          return;
        // odd - this enters the GetWO() CreatePool() and tries to lock() m_Sync,
        // which, under certain conditions, will cause a deadlock here...
        GARRETRAWorkspace ws = GetWorkspace(ePriority.High, false);

        // Uses the master workspace untested, since it was obtained with testWorkspace false.
        string basePath = m_ServerState.GetTempPath(ws.Workspace);

        // skip workspace pooling on zOS known file system
        if (OSName.Trim().Equals("z/os", StringComparison.InvariantCultureIgnoreCase) &&
          !(basePath.Contains("/")) && !(basePath.Contains("\\")))
        {
          s_Logger.Info("Workspace pooling is not supported on the server, " + Name);
        }
        else
        {
          string path = ws.FileService.CreateDirectory(basePath, string.Format("EC_{0}", GARRETRA.EC.Utilities.Util.GetUniqueKey(8, true)));

          if (s_Logger.IsDebugEnabled)
            s_Logger.DebugFormat("Called CreateUserObjects(ws.{0})\r\nPath={1}",
              ws.Workspace.UniqueIdentifier, path);

          m_UserFolder = new Folder("User Folder", this, path, DateTime.UtcNow);
          m_UserLibrary = new Library(this, String.Format(CultureInfo.InvariantCulture, "UL{0}", GARRETRA.EC.Utilities.Util.GetUniqueKey(6, true).ToUpperInvariant()), path, null);

          if (s_Logger.IsDebugEnabled)
          {
            s_Logger.Debug("Created user folder at: " + path);
            s_Logger.DebugFormat("Created user library named {0} at path {1}",
              m_UserFolder.Name, m_UserFolder.Path);
          }
        }
        // Set on both branches, so an unsupported server is not probed again until Disconnect
        // resets the flag.
        m_CreatedUserObjects = true; 
      }
    }

    /// <summary>
    /// The pool is given NewWorkspace as its factory. The containment check and add happen under
    /// m_Sync, so concurrent callers do not each build a pool.
    /// </summary>
    private void CreatePool()
    {
      lock (m_Sync)
      {
          if (!s_Pools.ContainsKey(m_Name))
          {
              Func<ePriority, IPoolable> NewWS = NewWorkspace;
              s_Pools.TryAdd(m_Name, new Pool(NewWS));
          }
      }
    }

    /// <summary>
    /// Has a side effect: the first read creates the user folder and library through the master
    /// workspace.
    /// </summary>
    public bool SupportsPooling
    {
      get
      {
        // create user objects
        CreateUserObjects();
        return m_UserFolder != null;
      }
    }

    // static member variable; one master workspace per server name
    static ConcurrentDictionary<string, GARRETRAWorkspace> s_WSCache =
                  new ConcurrentDictionary<string, GARRETRAWorkspace>();

    // static member variable; shared between all servers
    static ConcurrentDictionary<string, Pool> s_Pools =
                  new ConcurrentDictionary<string, Pool>();

    #region IDisposable Members

    /// <summary>
    /// Suppresses finalization after disposing.
    /// </summary>
    public void Dispose()
    {
      Dispose(true);
      System.GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Does nothing on a second call or on a copy. Otherwise it disposes and clears every master
    /// workspace in s_WSCache and every pool in s_Pools. That covers all server names, not just
    /// this one, and the attached workspace is detached in between.
    /// </summary>
    private void Dispose(bool disposing)
    {
      // Do nothing if the object has already been disposed of.
      if (m_fDisposed || m_fDoNotDispose)
        return;

      // Indicate that the instance has been disposed.
      m_fDisposed = true;

      // Release disposable objects used by this instance here.
      if (disposing)
      {
        s_Logger.DebugFormat("Enter Dispose(true) for server named: {0}", Name);

        lock (m_Sync)
        {
          m_UserFolder = null;
          m_UserLibrary = null;

          // clean out cached workspaces
          if (s_WSCache.Count > 0)
          {
            foreach (GARRETRAWorkspace ws in s_WSCache.Values)
            {
              ws.Dispose();
            }
            s_WSCache.Clear();
          }
          // clean out attached ws
          if (m_Workspace != null)
            this.DetachWorkspace(true);

          // clean out pool(s) completely
          lock (m_Sync)
            if (s_Pools.Count > 0)
            {
              foreach (Pool p in s_Pools.Values)
              {
                p.Dispose();
              }
              s_Pools.Clear();
            }
        }
      }
    }

    #endregion
  }
}
