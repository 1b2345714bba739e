/*
 * Builds a browsable tree over the dotted library names that the file service reports as bound
 * under a root path. Each folder has a dotted virtual path: the root folder's name minus its last
 * two characters, with each descendant folder's name appended after a dot. PopulateBoundFolders
 * adds a child folder for each next segment of a name that reaches more than one level below that
 * path, and PopulateBoundLibraries adds a BoundLibrary for each name ending exactly one level
 * below it. Every folder shares the server and root path of the root, and each lookup borrows a
 * workspace from the server and returns it.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using GARRETRA;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model 
{
    public class BoundFolder : Base
    {
        private bool            m_fRoot;
        private string          m_RootPath;
        private Server          m_Server;
        private Collection      m_Folders;
        private Collection      m_Libraries;
        
        internal BoundFolder(
                    string name,
                    Base parent,
                    Server server,
                    string rootPath)
            :
            base(name, name, parent, eNodeType.Tree)
        {
            m_Server        = server;
            m_RootPath      = rootPath;
            // A folder whose parent is the server object itself is the root, and GetVirtualPath
            // stops its recursion there.
            m_fRoot         = ReferenceEquals(parent, server);
        }

        public override void Refresh ()
        {
            // Clears the file service's state in a workspace taken at high priority, then drops
            // both collections so the property getters below build new ones.
            GARRETRAWorkspace ws = m_Server.GetWorkspace(ePriority.High);
            ws.FileService.Clear();
            m_Server.ReturnWorkspace(ws);
            m_Folders       = null;
            m_Libraries     = null;

            // Recreate boundFolders and boundLibraries collections
            m_Folders       = this.BoundFolders;
            m_Libraries     = this.BoundLibraries;
        }

        #region Public Properties
        public Collection BoundFolders
        {
            get
            {
                // Created on first read, and again after Refresh sets the field to null.
                if (m_Folders == null)
                    m_Folders = new Collection(Strings.BoundLibraries, typeof(BoundFolder), null, this, eNodeType.Tree, true, false);
                return m_Folders;
            }
        }
        public Collection BoundLibraries
        {
            get
            {
                if (m_Libraries == null)
                    m_Libraries = new Collection(Strings.BoundLibraries, typeof(BoundLibrary), null, this, eNodeType.Branch, true, false);
                return m_Libraries;
            }
        }
        public Server Server
        {
            get
            {
                return m_Server;
            }
        }
        public string RootPath
        {
            get
            {
                return m_RootPath;
            }
        }
        #endregion

        #region Internal methods
        internal void PopulateBoundFolders(ref Collection collection)
        {
            List<string> libReturn              = null;

            // Retrieve the libraities that are bound using proc assign
            // that we are interested in.
            GARRETRAWorkspace ws                     = this.Server.GetWorkspace();
            try
            {
                libReturn                       = ws.FileService.GetBoundLibraries(m_RootPath);
            }
            finally
            {
                // The workspace goes back to the server even when the lookup throws.
                this.Server.ReturnWorkspace(ws);
            }

            // Split the virtual path to := SDS.tree.branches
            string virtualPath                  = this.GetVirtualPath();
            string[] virtualPathTokens          = virtualPath.Split('.');
            int virtualPathLength               = virtualPathTokens.Length;

            // Remove tree extensions from m_RootPath
            string rootPath                     = m_RootPath.Substring(0, m_RootPath.Length - 2);

            List<string> boundFolders           = new List<string>();
            // Holds the last segment turned into a folder. A repeat is skipped only when it
            // follows directly, e.g. SUB.A then SUB.B give one folder SUB, while a later SUB.C
            // after OTHER.D reaches collection.Add again.
            string previousBranch               = "";

            for (int i = 0, libReturnCount = libReturn.Count; i < libReturnCount; i++)
            {
                string libToken                 = rootPath + "." + libReturn[i];
                string[] libTokens              = libToken.Split('.');
                int libLength                   = libTokens.Length;

                // Only names with at least two segments below the virtual path name a subfolder.
                // With virtual path 'HLQ.APP' (2 tokens), 'HLQ.APP.SUB.LIB' (4 tokens) qualifies
                // and gives folder SUB, while 'HLQ.APP.LIB' (3 tokens) is a library, not a folder.
                if (libLength > virtualPathLength + 1)
                {
                    string generation           = libTokens[0];
                    // Joins the first virtualPathLength tokens to test whether the name lies under
                    // this folder.
                    for (int g = 1; g < virtualPathLength; g++)
                    {
                        generation              = generation + "." + libTokens[g];
                    }
                    if (generation == virtualPath)
                    {
                        if (libTokens[virtualPathLength] != previousBranch)
                        {
                            // Each subfolder keeps this folder's server and root path, so its own
                            // lookups query the same root.
                            BoundFolder subFolder = new BoundFolder(libTokens[virtualPathLength], this, m_Server, m_RootPath);
                            collection.Add(subFolder.Name, subFolder);
                            previousBranch = libTokens[virtualPathLength];
                        }
                    }
                }
            }
        }

        internal void PopulateBoundLibraries(ref Collection collection)
        {
            List<string> libList                = null;

            // Retrieve the libraities that are bound using proc assign
            // that we are interested in.

            GARRETRAWorkspace ws                     = this.Server.GetWorkspace();
            try
            {
                libList                         = ws.FileService.GetBoundLibraries(m_RootPath);
            }
            finally
            {
                this.Server.ReturnWorkspace(ws);
            }

            // Split the virtual path to := SDS.tree.branches
            string virtualPath                  = this.GetVirtualPath();
            string[] virtualPathTokens          = virtualPath.Split('.');

            // Get the virtual path length
            int virtualPathLength               = virtualPathTokens.Length;

            // Remove tree element from m_RootPath
            string rootPath                     = m_RootPath.Substring(0, m_RootPath.Length - 2);

            // branch := SDS.tree.branches.branch
            // Therefore if the libname token array length is 1 more 
            // than the virtual path length then this resides in the
            // branch that we are populating

            string previousBranch               = "";


            for (int libListCount = libList.Count, i = 0; i < libListCount; i++)
            {
                // Remove extended sequences
                string libToken                 = rootPath + "." + libList[i];
                string[] libTokens              = libToken.Split('.');
                int libLength                   = libTokens.Length;

                // We are interested in libnames directly beneath the current
                // branch
                if (libLength == virtualPathLength + 1)
                {
                    string generation           = libTokens[0];
                    for (int g = 1; g < virtualPathLength; g++)
                    {
                        generation              = generation + "." + libTokens[g];
                    }

                    if (generation == virtualPath)
                    {
                        // Skips a name identical to the one just added, but only when the two are
                        // adjacent in the list.
                        if (libTokens[virtualPathLength] != previousBranch)
                        {
                            BoundLibrary lib    = new BoundLibrary(libTokens[virtualPathLength], this, libToken);
                            collection.Add(lib.Name, lib);
                            previousBranch      = libTokens[virtualPathLength];
                        }
                    }
                }
            }
        }

        private string GetVirtualPath()
        {
            // Trims the root folder's name the same way the root path is trimmed; a non-root
            // folder's parent must be a BoundFolder, since the cast result is dereferenced.
            if (m_fRoot)
                return m_Name.Substring(0, m_Name.Length - 2);
            else
                return (m_Parent as BoundFolder).GetVirtualPath() + "." + m_Name;
        }
        #endregion
    }
}
