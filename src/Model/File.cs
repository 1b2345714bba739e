using System;
using System.Globalization;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Domain Model representing a file on a GARRETRA server storage
    /// </summary>
    public class File : Base, IFileBased
    {
        #region Constructors

        internal File(string name, Base parent, DateTime modTime, Int64 size)
            : base(name, name, parent, eNodeType.Leaf)  // Use same name for now.
        {
            m_ModTime = modTime;
            m_Size = size;
            m_fIgnoreCase = parent.IgnoreCase;
        }

        #endregion
        #region Types
        /// <summary>
        /// Bitmask containing ways of accessing a File. Values map to the GARRETRA constants.
        /// </summary>
        [Flags]
        public enum eAccessModes
        {
            None = 0,
            Read = 1,
            Update = 2,
            Text = 4,
            Binary = 8
        }
        #endregion
        #region Public Methods

        public void Delete()
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                ws.FileService.Delete(this.Path, true);
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public override void Update()
        {
            GARRETRAWorkspace ws = Server.GetWorkspace();
            try
            {
                string parentPath = ((Folder)m_Parent).Path;
                // Renames on the server from the original name to the new name before the base
                // class commits the change.
                ws.FileService.RenameFile(MakePath(parentPath, m_OriginalName), MakePath(parentPath, m_Name));
                base.Update();
            }
            finally
            {
                Server.ReturnWorkspace(ws);
            }
        }

        public static bool IsValidName(string name, Server server)
        {
            if (!IsValidName(name))
                return false; // base class check failed
            Server.eFileSystem filesystem = server.FileSystem;
            if (filesystem == Server.eFileSystem.MVS)
            {
                // On MVS a name must be 1 to 8 upper-case characters starting with a letter, $, @
                // or #, e.g. "MEMBER1" passes and "member1" fails.
                if (name.Length < 1 || name.Length > 8 || 
                    (name != name.ToUpper(CultureInfo.InvariantCulture)) || 
                    (!Char.IsLetter(name[0]) && (name[0] != '$' && name[0] != '@' && name[0] != '#')))
                    return false;   // MVS dataset members have are 8 chars in length and all upper case
                else
                    return true;
            }
            else
            {
                return true;
            }
        }

        #endregion
        #region Public Properties

        public Int64 Size
        {
            get
            {
                return m_Size;
            }
        }

        /// <summary>
        /// Returns the Server that this File or Folder is part of by walking up the hierarchy
        /// </summary>
        public Server Server
        {
            get
            {
                return ((Folder)m_Parent).Server;
            }
        }

        /// <summary>
        /// Full physical path of the file.
        /// </summary>
        public string Path
        {
            get
            {
                return MakePath(((Folder)m_Parent).Path, m_Name);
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
        #region Private Members

        private DateTime m_ModTime;
        private Int64 m_Size;

        #endregion
    }
}
