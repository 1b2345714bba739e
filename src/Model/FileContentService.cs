/*
 * Carries out the same sbip-addressed content operations as the WebDAV service, but on a file
 * system below a root directory. PathFromSBIP turns each sbip into a file path by swapping '/' for
 * '\' and adding the root in front. ParentPath cuts at the last backslash to find the containing
 * folder. Renames and deletes check existence first and only log when the target is missing.
 * Uploads create any missing parent folders and overwrite existing files.
 */
using System;
using System.Collections.Generic;
using System.IO;
using log4net;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This is the Content Service used when content is available directly on a file system. It
    /// uses raw file operations to read and write to a content path.
    /// </summary>
    [CompassLoggerAttribute]
    public class FileContentService : IContentService
    {
        #region Constructors
        /// <summary>
        /// Creates an instance of the File Content Service.
        /// </summary>
        /// <param name="rootPath">The root path for the content service.</param>
        public FileContentService(string rootPath)
        {
            s_Logger.InfoFormat("Creating FileContentService with content root = \"{0}\"",
                rootPath);
            m_RootPath = rootPath;
        }
        #endregion

        #region Private Data Members
        /// <summary>
        /// Explicit root this service will use in its operations.
        /// </summary>
        private string m_RootPath;
        #endregion

        #region Public Members

        public void RenameFolder(string sbip, string newName)
        {
                s_Logger.DebugFormat("RenameFolder( \"{0}\", \"{1}\" )", sbip, newName);

                string path = PathFromSBIP(sbip);
            if (System.IO.Directory.Exists(path))
            {
                // Trimming a trailing backslash first makes ParentPath return the folder's parent,
                // not the folder itself. Example: "C:\Content\A\old\" becomes "C:\Content\A\old",
                // whose parent "C:\Content\A" gives "C:\Content\A\new".
                string newPath = ParentPath(path.TrimEnd('\\')) + "\\" + newName;

                    s_Logger.InfoFormat("Renaming folder: path = \"{0}\", new name = \"{1}\"", path, newName);

                // Directory.Move throws IOException if something already exists at newPath.
                System.IO.Directory.Move(path, newPath);
            }
            else
            {
                s_Logger.DebugFormat("File path \"{0}\" did not exist.", path);
            }
        }

        public void RenameItem(string sbip, string newName)
        {
            s_Logger.DebugFormat("RenameItem( \"{0}\", \"{1}\" )", sbip, newName);

            string path = PathFromSBIP(sbip);

            // Expects the sbip to end with an extension in parentheses. For example
            // "/R/Sales(xls)" gives "xls", and the file is renamed to "newName(xls)". With no '('
            // the index is -1, and Substring either takes the wrong text or throws.
            int parenIndex = sbip.LastIndexOf('(');
            // The start is one past the '(' and the length leaves out the closing ')'. For
            // "/R/Sales(xls)" (length 13, '(' at index 8) this is Substring(9, 3), which is "xls".
            string extension = sbip.Substring(parenIndex + 1, sbip.Length - parenIndex - 2);

            if (System.IO.File.Exists(path))
            {
                // The file stays in the same folder, and the new name keeps the old name's
                // parenthesised extension.
                string newPath = ParentPath(path) + "\\" + newName + "(" + extension + ")";

                s_Logger.InfoFormat("Renaming file: path = \"{0}\", new name = \"{1}\"", path, newName);

                // File.Move throws IOException if a file already exists at newPath.
                System.IO.File.Move(path, newPath);
              }
            else
            {
                s_Logger.DebugFormat("File path \"{0}\" did not exist.", path);
            }
        }

        public void DeleteFolder(string sbip)
        {
            string path = PathFromSBIP(sbip);
            if (System.IO.Directory.Exists(path))
            {
                s_Logger.InfoFormat("Deleting folder: path = \"{0}\"", path);
                // The folder goes with what it holds.
                System.IO.Directory.Delete(path, true);
            }
            else
            {
                s_Logger.DebugFormat("File path \"{0}\" did not exist.", path);
            }
        }

        public void DeleteItem(string sbip)
        {
            string path = PathFromSBIP(sbip);

            if (System.IO.File.Exists(path))
            {
                s_Logger.InfoFormat("Deleting file: File path = \"{0}\"", path);
                System.IO.File.Delete(path);
            }
            else
            {
                s_Logger.DebugFormat("File path \"{0}\" did not exist.", path);
            }
        }
        public void CreateOrUpdateItem(string sbip, string contentPath)
        {
            s_Logger.DebugFormat("CreateOrUpdateItem(\"{0}\", \"{1}\")", sbip, contentPath);

            string path = PathFromSBIP(sbip);
            //ensure parent directoris are created
            System.IO.Directory.CreateDirectory(ParentPath(path));
            s_Logger.InfoFormat("Attempting to copy content to DAV: davPath = \"{0}\", contentPath = \"{1}\"",
                path, contentPath);
            System.IO.File.Copy(contentPath,path, true); //overwrite, if exists, to mimic Dav behavior
            s_Logger.DebugFormat("Copied content to DAV: davPath = \"{0}\", contentPath = \"{1}\"",
                path, contentPath);
        }
        public void DownloadItemToPath(string sbip, string destPath)
        {
            s_Logger.DebugFormat("DownloadItemToPath( \"{0}\", \"{1}\" )", sbip, destPath);

            string path = PathFromSBIP(sbip);

            s_Logger.DebugFormat("Attempting to download DAV content: DAV path = \"{0}\", destination = \"{1}\"",
                path, destPath);
            // Overwrites destPath if it is there. A missing source file makes File.Copy throw
            // FileNotFoundException.
            System.IO.File.Copy(path, destPath, true);
            s_Logger.DebugFormat("Downloaded DAV content: DAV path = \"{0}\", destination = \"{1}\"",
                path, destPath);
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> FolderContents(string sbip, eContentType typesToInclude)
        {
            s_Logger.DebugFormat("GetFolderContents( \"{0}\" )", sbip);

            List<string> contentList = new List<string>();
            string path = PathFromSBIP(sbip);
            if ((typesToInclude == eContentType.Both) || (typesToInclude == eContentType.Files))
            {
                // Entries are the full file system paths that Directory returns, with no sbip
                // mapping applied; files come before folders.
                string[] fileList = System.IO.Directory.GetFiles(path);
                contentList.AddRange(fileList);
            }
            if ((typesToInclude == eContentType.Both) || (typesToInclude == eContentType.Folders))
            {
                string[] folderList = System.IO.Directory.GetDirectories(path);
                contentList.AddRange(folderList);
            }

            return contentList.AsReadOnly();
        }
        #endregion

        #region Private Methods

        private string PathFromSBIP(string sbip)
        {
            // Example: the root "C:\Content" and the sbip "/R/Sales(xls)" give
            // "C:\Content\R\Sales(xls)". The separator comes from the sbip's leading slash.
            string directoryPath = sbip.Replace('/', '\\');
            directoryPath = m_RootPath + directoryPath;
            s_Logger.DebugFormat("Sbip \"{0}\" maps to File path \"{1}\"", sbip, directoryPath);
            return directoryPath;
        }

        private static string ParentPath(string filePath)
        {
            // Cuts at the last backslash: "C:\Content\R\Sales(xls)" gives "C:\Content\R". A path
            // without any backslash makes Substring throw.
            string parentPath = filePath.Substring(0, filePath.LastIndexOf('\\'));
            s_Logger.DebugFormat("Parent path of path \"{0}\" is \"{1}\"", filePath, parentPath);
            return parentPath;
        }

        #endregion

        private static readonly ILog s_Logger =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
