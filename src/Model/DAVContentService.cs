/*
 * Carries out content operations on items and folders, addressed by sbip paths, against a WebDAV
 * server under a fixed root URI. Each public method turns the sbip into a DAV URL with
 * PathFromSBIP, checks existence where needed, then calls DavCollection or DavFile with a
 * DavContext; a missing target is logged and skipped. CreateOrUpdateItem first creates any missing
 * parent collections, one segment at a time, and only then uploads. PathFromSBIP adds the root and
 * SBIPFromPath strips it, so the names FolderContents returns are in the same sbip form as the
 * inputs. Item names that end in a parenthesised type keep that suffix when renamed.
 */
using System;
using System.Collections.Generic;
using System.Net;
using log4net;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.WebDAV;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This is the Content Service used for content downloads. It uses the configuration based approach to
    /// read content from an arbitrary content path.
    /// </summary>
    [CompassLoggerAttribute]
    public class DAVContentService : IContentService
    {
        #region Constructors
        /// <summary>
        /// Creates an instance of the DAV Content Service.
        /// </summary>
        /// <param name="contentRoot"></param>
        public DAVContentService(Uri contentRoot)
        {
            s_Logger.InfoFormat("Creating DAVContentService with content root = \"{0}\"",
                contentRoot.AbsoluteUri);
            m_uriRoot = contentRoot;
        }
        #endregion

        #region Private Data Members
        /// <summary>
        /// Explicit root this service will use in its operations. 
        /// </summary>
        private Uri m_uriRoot;
        #endregion

        #region Public Members

        public void RenameFolder(string sbip, string newName)
        {
            s_Logger.DebugFormat("RenameFolder( \"{0}\", \"{1}\" )", sbip, newName);

            string path = PathFromSBIP(sbip);

            // Folders are checked with DavCollection and items with DavFile. A path that does not
            // exist is only logged at debug level, and no exception is raised.
            if (DavCollection.Exists(path, DavContext))
            {
                // The new name replaces only the last sbip segment. For example "/A/B/old/" with
                // "new" becomes root + "/A/B/new".
                string newPath = PathFromSBIP(ParentSBIP(sbip.TrimEnd('/')) + "/" + newName);

                s_Logger.DebugFormat("Attempting to rename DAV folder: DAV path = \"{0}\", new path = \"{1}\"",
                    path, newPath);
                DavCollection.Move(path, newPath, DavContext);
                s_Logger.InfoFormat("Renamed DAV folder: DAV path = \"{0}\", new path = \"{1}\"",
                                   path, newPath);
            }
            else
            {
                s_Logger.DebugFormat("DavPath \"{0}\" did not exist.", path);
            }
        }
        public void RenameItem(string sbip, string newName)
        {
            s_Logger.DebugFormat("RenameItem( \"{0}\", \"{1}\" )", sbip, newName);

            string path = PathFromSBIP(sbip);

            if (DavFile.Exists(path, DavContext))
            {
                // The item keeps its public type: "/A/old(Report)" with "new" becomes root + "/A/new(Report)".
                string newPath = PathFromSBIP(ParentSBIP(sbip) + "/" + newName + sbip.Substring(sbip.LastIndexOf('(')));

                s_Logger.DebugFormat("Attempting to renaming DAV file: DAV path = \"{0}\", new path = \"{1}\"", 
                    path, newPath);
                DavFile.Move(path, newPath, DavContext);
                s_Logger.InfoFormat("Renamed DAV file: DAV path = \"{0}\", new path = \"{1}\"", 
                    path, newPath);
            }
            else
            {
                s_Logger.DebugFormat("DavPath \"{0}\" did not exist.", path);
            }
        }
        public void DeleteFolder(string sbip)
        {
            s_Logger.DebugFormat("DeleteFolder( \"{0}\")", sbip);

            DavContext context = DavContext;
            string path = PathFromSBIP(sbip);

            if (DavCollection.Exists(path, context))
            {
                s_Logger.InfoFormat("Attempting to delete DAV folder: DAV path = \"{0}\"", path);
                DavCollection.Delete(path, context);
                s_Logger.InfoFormat("Deleted DAV folder: DAV path = \"{0}\"", path);
            }
            else
            {
                s_Logger.DebugFormat("DavPath \"{0}\" did not exist.", path);
            }
        }
        public void DeleteItem(string sbip)
        {
            s_Logger.DebugFormat("DeleteItem( \"{0}\")", sbip);

            DavContext context = DavContext;
            string path = PathFromSBIP(sbip);

            if (DavFile.Exists(path, context))
            {
                s_Logger.InfoFormat("Attempting to delete DAV file: DAV path = \"{0}\"", path);
                DavFile.Delete(path, context);
                s_Logger.InfoFormat("Deleted DAV file: DAV path = \"{0}\"", path);
            }
            else
            {
                s_Logger.DebugFormat("DavPath \"{0}\" did not exist.", path);
            }
        }

        public void CreateOrUpdateItem(string sbip, string contentPath)
        {
            s_Logger.DebugFormat("CreateOrUpdateItem(\"{0}\", \"{1}\")", sbip, contentPath);

            DavContext context = DavContext;
            string path = PathFromSBIP(sbip);
            string parentSbip = ParentSBIP(sbip);

            // Copying a file with DAV does not create the parent path if it does not exist.
            // loop through parent sbip elements and create them if they don't exist.
            s_Logger.DebugFormat("Confirming that parent sbip exists: \"{0}\"", parentSbip);
            // Example: the parent "/A/B" splits into "", "A" and "B". The empty first part from
            // the leading slash is skipped, so root/A and then root/A/B are checked and created if
            // missing, parent before child.
            string[] parts = parentSbip.Split('/');
            string sbipPathToTest = m_uriRoot.ToString();
            for (int i = 0; i < parts.Length; i++)
            {
                if (string.IsNullOrEmpty(parts[i]))
                {
                    continue;
                }
                sbipPathToTest = sbipPathToTest + "/" + parts[i];
                if (!DavCollection.Exists(sbipPathToTest, DavContext))
                {
                    s_Logger.DebugFormat("Creating sbip \"{0}\"", sbipPathToTest);
                    DavCollection.CreateCollectionInfo(sbipPathToTest, DavContext);
                }
                else
                {
                    s_Logger.DebugFormat("Sbip \"{0}\" already exists.", sbipPathToTest);
                }
            }

            s_Logger.InfoFormat("Attempting to copy content to DAV: davPath = \"{0}\", contentPath = \"{1}\"",
                path, contentPath);
            // Uploads the local file at contentPath to the item's DAV URL.
            DavFile.CopyFileToDav(contentPath, path, context);
            s_Logger.DebugFormat("Copied content to DAV: davPath = \"{0}\", contentPath = \"{1}\"",
                path, contentPath);
        }
        public void DownloadItemToPath(string sbip, string destPath)
        {
            s_Logger.DebugFormat("DownloadItemToPath( \"{0}\", \"{1}\" )", sbip, destPath);

            DavContext context = DavContext;
            string path = PathFromSBIP(sbip);

            s_Logger.DebugFormat("Attempting to download DAV content: DAV path = \"{0}\", destination = \"{1}\"",
                path, destPath);
            // Copies the DAV file at the item's URL to the local destPath, without checking first
            // that the item exists.
            DavFile.CopyFileToLocal(path, destPath, context);
            s_Logger.DebugFormat("Downloaded DAV content: DAV path = \"{0}\", destination = \"{1}\"",
                path, destPath);
        }

        public System.Collections.ObjectModel.ReadOnlyCollection<string> FolderContents(string sbip, eContentType typesToInclude)
        {
            s_Logger.DebugFormat("GetFolderContents( \"{0}\" )", sbip);

            List<string> contentList = new List<string>();
            DavContext context = DavContext;
            string path = PathFromSBIP(sbip);

            // Both includes both lists, and files come first in the result, then folders.
            if ((typesToInclude == eContentType.Both) || (typesToInclude == eContentType.Files))
            {
                string[] fileList = DavCollection.GetFiles(path, context);
                foreach (string fileName in fileList)
                {
                    // Each URL from the server is turned back into an sbip by removing the root
                    // prefix.
                    contentList.Add(SBIPFromPath(fileName));
                }
            }
            if ((typesToInclude == eContentType.Both) || (typesToInclude == eContentType.Folders))
            {
                string[] folderList = DavCollection.GetCollections(path, context);
                foreach (string folderName in folderList)
                {
                    contentList.Add(SBIPFromPath(folderName));
                }
            }
            return contentList.AsReadOnly();
        }
        #endregion

        #region Private Methods

        /// <summary>
        /// Each read builds a new DavContext that holds a NetworkCredential.
        /// </summary>
        private static DavContext DavContext 
        {
            get { return new DavContext(new NetworkCredential("", "")); }
        }

        private string PathFromSBIP(string sbip)
        {
            // Plain concatenation: the sbip is appended to the root's AbsoluteUri with no
            // separator added, so the separator comes from the sbip's leading "/".
            string davPath = m_uriRoot.AbsoluteUri + sbip;
            s_Logger.DebugFormat("Sbip \"{0}\" maps to DAV path \"{1}\"", sbip, davPath);
            return davPath;
        }
        private string SBIPFromPath(string path)
        {
            string sbip = path;
            // The prefix test ignores case, and a path outside the root is returned unchanged.
            // Example: the root URI followed by "/A/x(Report)" gives "/A/x(Report)".
            if (sbip.StartsWith(m_uriRoot.AbsoluteUri, StringComparison.OrdinalIgnoreCase))
            {
                sbip = sbip.Remove(0, m_uriRoot.AbsoluteUri.Length);
            }
            s_Logger.DebugFormat("DAV path \"{0}\" maps to sbip \"{1}\"", path, sbip);
            return sbip;
        }

        private static string ParentSBIP(string sbip)
        {
            // Keeps everything before the last '/': "/A/B/x" gives "/A/B" and "/x" gives an empty
            // string. With no '/' at all, LastIndexOf returns -1 and Substring throws
            // ArgumentOutOfRangeException.
            string parentSbip = sbip.Substring(0, sbip.LastIndexOf('/'));
            s_Logger.DebugFormat("Parent sbip of sbip \"{0}\" is \"{1}\"", sbip, parentSbip);
            return parentSbip;
        }

        #endregion

        /// <summary>
        /// Logger named after the declaring type, found through reflection when the type is
        /// initialised.
        /// </summary>
        private static readonly ILog s_Logger =
            LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
    }
}
