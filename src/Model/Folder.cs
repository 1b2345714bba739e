using System;
using System.IO;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Domain Model representing a folder on a GARRETRA server storage
    /// </summary>
    public class Folder : Base, IFileBased
    {
        #region Types

        public enum eType
        {
            Normal, // Default
            PDS,    // MVS Partitioned dataset (library)
            User    // Selects the appropriate library from the user's ID
        }

        #endregion
        #region Constructors
        internal Folder(string name, Base parent, string path, DateTime modTime)
            : base(name, name, parent, eNodeType.Tree)  // Use same name for now.
        {
            m_Path = path;
            m_ModTime = modTime;

            Initialize();
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Creates a new child folder under the current folder, returns actual name created
        /// </summary>
        public string CreateChildFolder(string name)
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                // The requested name may be changed to avoid clashing with an existing folder, so
                // callers must use the returned name.
                name = Folders.GenerateUniqueName(name);
                ws.FileService.CreateDirectory(m_Path, name);
                return name;
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public string MakePath(string fileName)
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                return ws.FileService.MakePath(m_Path, fileName);
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public File CreateFile(string name)
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                ws.FileService.CreateFile(MakePath(name));
                // Reloads the listings so the new file is present in Files with its size as
                // reported by the server.
                Refresh();  // Need to get the size from the file system. May not be accurate otherwise
                return m_Files[name] as File;
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public void Delete()
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                ws.FileService.Delete(this);
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public override void Update()
        {
            // Top folders cannot be renamed, so this returns without contacting the server.
            if (IsTop) return;  // Do not support rename of top folders
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                string parentPath = ((Folder)m_Parent).Path;
                ws.FileService.RenameFolder(MakePath(parentPath, m_OriginalName), MakePath(parentPath, m_Name));
                m_Path = ws.FileService.MakePath(parentPath, m_Name);
                base.Update();
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public override void Refresh()
        {
            // Clearing first and then reading the properties forces both collections to be
            // recreated.
            GARRETRAWorkspace ws = Server.GetWorkspace(ePriority.High);
            ws.FileService.Clear();
            Server.ReturnWorkspace(ws);
            m_Folders = null;
            m_Files = null;
            m_Folders = Folders;
            m_Files = Files;
        }

        #endregion
        #region Public Properties

        public Server.eFileSystem FileSystem
        {
            get
            {
                return Server.FileSystem;
            }
        }

        /// <summary>
        /// Is this Folder the top one in its hierarchy?
        /// </summary>
        public bool IsTop
        {
            get
            {
                // Only a folder whose parent is itself a Folder counts as nested.
                return m_Parent.GetType() != typeof(Folder);
            }
        }

        /// <summary>
        /// Collection of Folders under this Folder
        /// </summary>
        public Collection Folders
        {
            get
            {
                if (m_Folders == null)
                {
                    lock (m_Sync) // Must lock on populate since population requires two separate calls (Populate and AddRange)
                    {
                        // Need this if to avoid race condition that can occur
                        // when fast forwarding/reversing through random folders
                        if (m_Folders == null)
                            m_Folders = new Collection("Folders", typeof(Folder), null, this, eNodeType.Tree, m_fIgnoreCase, false);
                    }
                }
                return m_Folders;
            }
        }

        /// <summary>
        /// Collection of Files under this Folder
        /// </summary>
        public Collection Files
        {
            get
            {
                if (m_Files == null)
                {
                    lock (m_Sync) // Must lock on populate since population requires two separate calls (Populate and AddRange)
                    {
                        // Need this if to avoid race condition that can occur
                        // when fast forwarding/reversing through random folders
                        if (m_Files == null)
                            m_Files = new Collection("Files", typeof(File), null, this, eNodeType.Branch, m_fIgnoreCase, false);
                    }
                }
                return m_Files;
            }
        }

        public Folder.eType Type
        {
            get
            {
                return m_Type;
            }
        }

        /// <summary>
        /// Returns the Server that this Folder is part of by walking up the file hierarchy
        /// </summary>
        public Server Server
        {
            get
            {
                for (Base b = Parent; b != null; b = b.Parent)
                {
                    Server server = b as Server;
                    if (server != null)
                        return server;
                }

                return null;
            }
        }

        public string Path
        {
            get
            {
                return m_Path;
            }
        }

        public DateTime LastModified
        {
            get
            {
                return m_ModTime;
            }
        }

        #endregion
        #region Internal Methods

        /// <summary>
        /// Returns a full path given a parent path and a child (file or folder) name.
        /// </summary>
        public string MakePath(string parentPath, string child)
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                return ws.FileService.MakePath(parentPath, child);
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        #endregion
        #region Private members

        private string m_Path;
        private DateTime m_ModTime;
        private Folder.eType m_Type;
        private volatile Collection m_Folders;
        private volatile Collection m_Files;
        private object m_Sync = new object();    // Used to enclose populating m_Folders and m_Files
        
        /// <summary>
        /// (Re)Initializes a few variables based on the Server type
        /// </summary>
        private void Initialize()
        {
            switch (Server.FileSystem)
            {
                case Server.eFileSystem.MVS:

                    m_fIgnoreCase = true;
                    // On MVS a name ending in * is a user folder, a top folder is normal, and any
                    // other folder is a partitioned data set.
                    if (m_Name.EndsWith("*", StringComparison.OrdinalIgnoreCase))
                        m_Type = eType.User;
                    else if (IsTop)
                        m_Type = eType.Normal;
                    else
                        m_Type = eType.PDS;
                    break;

                case Server.eFileSystem.Windows:
                    m_fIgnoreCase = true;
                    m_Type = eType.Normal;
                    break;

                case Server.eFileSystem.Unix:
                    m_fIgnoreCase = false;
                    m_Type = eType.Normal;
                    break;

                default:
                    // Any other file system is rejected, with the value attached to the exception.
                    InvalidOperationException exception = new InvalidOperationException("Unsupported machine type");
                    exception.Data["Server.Filesystem"] = Server.FileSystem;
                    throw exception;
            }
        }

        internal void Populate(string path, Collection collection)
        {
            // Requests a high-priority workspace for populating the listing.
            GARRETRAWorkspace ws = Server.GetWorkspace(ePriority.High);
            try
            {
                ws.FileService.Populate(path, collection);
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        #endregion
    }
}
