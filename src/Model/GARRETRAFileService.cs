/*
 * Reads and changes the files on a remote file service through the GARRETRA interfaces, turning
 * directory listings into Folder and File items and passing copies and file creation to
 * GARRETRAFileTransfer objects. The constructor fixes the path delimiter from the server's file
 * system, and MakePath and the MVS path rewriting depend on it. Listings all go through ListFiles,
 * which picks the newest service interface available. Populate keeps the last listing in an
 * instance cache, while the bound-library lists sit in a static cache that every instance shares;
 * Clear empties both. Every service failure is rethrown as an SDSException.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Globalization;
using System.Reflection;
using System.IO;

namespace GARRETRA.EC.Directory.Model
{
    public class GARRETRAFileService
    {
        // Class Specific Fields

        private GARRETRA.IFileService m_IOMFileService;
        private Server.eFileSystem m_FileSystem;
        private char m_Delimiter;
        /// <summary>
        /// Added to every listed modification time, so that listed times are shifted by the server
        /// offset.
        /// </summary>
        private TimeSpan m_TimeOffset;
        /// <summary>
        /// Last listing made by Populate, reused while the same path is asked for again.
        /// </summary>
        private ListFilesData m_ListFilesData;
        /// <summary>
        /// Progress handler and its data are passed into each transfer when it is constructed, so a
        /// change reaches only transfers created after it.
        /// </summary>
        private TransferProgressEventHandler m_TransferProgressEventHandler;
        private object m_TransferProgressData;
        private const int c_MVSBufferSize = 27994;
        /// <summary>
        /// Static, so bound-library lists are shared by every instance and survive until Clear is
        /// called on any instance.
        /// </summary>
        private static SortedList<string, List<string>> s_BLCache = new SortedList<string, List<string>>();
        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        internal GARRETRAFileService(GARRETRA.IFileService iFS, Server.eFileSystem fileSystem, TimeSpan offset)
        {
            m_IOMFileService = iFS;
            m_FileSystem = fileSystem;
            m_TimeOffset = offset;

            // MVS uses '/' like Unix, because MVS member paths are written "LIB/MEMBER" and
            // rewritten later. Any other file system stops construction.
            switch (m_FileSystem)
            {
                case Server.eFileSystem.MVS:
                case Server.eFileSystem.Unix:
                    m_Delimiter = '/'; break;
                case Server.eFileSystem.Windows:
                    m_Delimiter = '\\'; break;
                default:
                    throw new InvalidOperationException("Unsupported server machine OS type");
            }

            s_Logger.Info(string.Format(CultureInfo.InvariantCulture, "FileSystem = {0}, Delimiter = {1}", m_FileSystem, m_Delimiter));
        }

        public void Populate(string path, Collection collection)
        {
            // Lists again when there is no cache, when the path differs, or when an earlier
            // attempt left no names. A throwing ListFiles leaves m_Names null, so the next call
            // retries. The comparison uses the caller's path as given, before PrepareListFilesCall
            // rewrites it.
            if (m_ListFilesData == null || m_ListFilesData.m_Path != path || m_ListFilesData.m_Names == null)
            {
                m_ListFilesData = new ListFilesData(path);

                GARRETRA.FileServiceListFilesMode flMode = PrepareListFilesCall(ref path);
                try
                {
                    ListFiles(m_IOMFileService, path, flMode, ref m_ListFilesData.m_Mask,
                        out m_ListFilesData.m_ListedPath,
                        out m_ListFilesData.m_Names, out m_ListFilesData.m_TypeNames, out m_ListFilesData.m_TypeCategories,
                        out m_ListFilesData.m_Sizes, out m_ListFilesData.m_ModTimes, out m_ListFilesData.m_Engines);
                }
                catch (Exception e)
                {
                    throw new SDSException(eErrorCode.GARRETRAOperation, e);
                }
            }

            // The listing arrays run in parallel, so index i picks the same entry's name,
            // category, size and time.
            int cNames = m_ListFilesData.m_Names.Length;

            for (int i = 0; i < cNames; i++)
            {
                string name;
                name = (string)m_ListFilesData.m_Names.GetValue(i);

                if (name != "." && name != "..")
                {
                    try
                    {
                        Base item;

                        // A directory entry becomes a Folder only if the collection holds folders,
                        // and any other entry becomes a File only if it holds files. Entries of
                        // the other kind are left out, so one listing can fill a folder collection
                        // and a file collection in turn.
                        if (((GARRETRA.FileServiceTypeCategory)m_ListFilesData.m_TypeCategories.GetValue(i) ==
                                GARRETRA.FileServiceTypeCategory.FileServiceTypeCategoryDirectory) &&
                            collection.ItemType == typeof(Folder))
                        {
                            // Folder paths are built from the server-reported listed path and not
                            // from the caller's path.
                            item = new Folder(name, collection.Parent,
                                MakePath(m_ListFilesData.m_ListedPath, name),
                                (DateTime)m_ListFilesData.m_ModTimes.GetValue(i) + m_TimeOffset);
                            collection.Add(item.Name, item);
                        }
                        else if (((GARRETRA.FileServiceTypeCategory)m_ListFilesData.m_TypeCategories.GetValue(i) !=
                                     GARRETRA.FileServiceTypeCategory.FileServiceTypeCategoryDirectory) &&
                                 collection.ItemType == typeof(File))
                        {
                            item = new File(name, collection.Parent, (DateTime)m_ListFilesData.m_ModTimes.GetValue(i) + m_TimeOffset,
                                m_ListFilesData.m_Sizes[i]);

                            collection.Add(item.Name, item);
                        }
                    }
                    catch (Exception e)
                    {
                        s_Logger.Debug(string.Format("Skipping file item {0} at path {1} ", name, m_ListFilesData.m_ListedPath), e);
                    }
                }
            }
        }

        /// <summary>
        /// Chooses the listing mode from the path: "." lists a directory, "$" lists at MVS file
        /// level, and any other path lists at allocation level. The path is passed by ref because a
        /// drive path such as "C:" is rewritten to "C:\".
        /// </summary>
        static private GARRETRA.FileServiceListFilesMode PrepareListFilesCall(ref string path)
        {
            GARRETRA.FileServiceListFilesMode flMode;

            switch (path)
            {
                case ".":
                    flMode = GARRETRA.FileServiceListFilesMode.FileServiceListFilesModeDirectory;
                    break;
                case "$":
                    flMode = GARRETRA.FileServiceListFilesMode.FileServiceListFilesModeMVSFileLevel;
                    break;
                default:
                    flMode = GARRETRA.FileServiceListFilesMode.FileServiceListFilesModeMVSAllocationLevel;

                    // Always append a backslash to a base drive reference since IOM ListFiles blows up without it
                    if (path.EndsWith(":", StringComparison.OrdinalIgnoreCase))
                        path = path + '\\';

                    break;
            }

            return flMode;
        }

        /// <summary>
        /// Tries the 1.3 interface first, then 1.2, then the base interface, and calls only the
        /// first one the service implements. Each version returns sizes in a different array type,
        /// and this method turns them all into long[].
        /// </summary>
        internal static void ListFiles(GARRETRA.IFileService fileService, string path, GARRETRA.FileServiceListFilesMode mode,
            ref Array fieldInclusionMask, out string listedPath, out Array names, out Array typeNames,
            out Array typeCategories, out long[] sizes, out Array modTimes, out Array engines)
        {
            Array _sizes;
            GARRETRA.IFileService_1_3 fsClient13 = fileService as GARRETRA.IFileService_1_3;
            if (fsClient13 != null)
            {
                fsClient13.ListFiles_4(path, (int)mode, ref fieldInclusionMask, out listedPath, out names,
                    out typeNames, out typeCategories, out _sizes, out modTimes, out engines);
                sizes = (long[])_sizes;   // Direct transfer of data, no size change
                return;
            }

            GARRETRA.IFileService_1_2 fsClient12 = fileService as GARRETRA.IFileService_1_2;
            if (fsClient12 != null)
            {
                fsClient12.ListFiles_3(path, (int)mode, ref fieldInclusionMask, out listedPath, out names,
                    out typeNames, out typeCategories, out _sizes, out modTimes, out engines);
                // Version 1.2 sizes are decimals, multiplied by 10000 and truncated. For example
                // 2.5 becomes 25000 and 0.00005 becomes 0.
                sizes = Array.ConvertAll((decimal[])_sizes, (decimal i) => (long)(i * 10000M));

                return;
            }

            fileService.ListFiles(path, mode, ref fieldInclusionMask, out listedPath, out names,
                out typeNames, out typeCategories, out _sizes, out modTimes, out engines);
            // Base-interface sizes are Int32 values widened to long.
            sizes = Array.ConvertAll((Int32[])_sizes, (Int32 i) => (long)i);
        }

        /// <summary>
        /// Joins a parent and a child into one path. An empty parent gives back the child. A parent
        /// such as "A.B.*" loses only its final '*', so "A.B.*" with "C" gives "A.B.C". Otherwise
        /// trailing '/' and '\' are trimmed whatever the file system, so "/u/data/" with "x" on
        /// Unix gives "/u/data/x".
        /// </summary>
        public string MakePath(string parent, string child)
        {
            if (string.IsNullOrEmpty(parent))
                return child;
            else if (parent.EndsWith(".*", StringComparison.OrdinalIgnoreCase))
                return parent.Substring(0, parent.Length - 1) + child;
            else
            {
                parent = parent.TrimEnd('/', '\\');

                return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}", parent, m_Delimiter, child);
            }
        }

        public void Delete(File file)
        {
            try
            {
                // On MVS "LIB/MEM" is sent as "LIB(MEM)".
                string remotePath = m_FileSystem == Server.eFileSystem.MVS ? ConvertPathToPDS(file.Path) : file.Path;
                m_IOMFileService.DeleteFile(remotePath);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        /// <summary>
        /// Callers can set fCheckForPDS to false to send an MVS path unchanged.
        /// </summary>
        public void Delete(string path, bool fCheckForPDS=true)
        {
            try
            {
                path = (fCheckForPDS && m_FileSystem == Server.eFileSystem.MVS) ? ConvertPathToPDS(path) : path;
                m_IOMFileService.DeleteFile(path);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public void Delete(Folder folder)
        {
            try
            {
                // Refreshes the folder so that the file list is current before deleting. Each file
                // is deleted first, then the folder path itself, without PDS rewriting. If one
                // delete fails, the files already removed stay deleted.
                folder.Refresh();

                foreach (File file in folder.Files)
                    Delete(file);

                m_IOMFileService.DeleteFile(folder.Path);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }

        }

        public void RenameFile(string oldPath, string newPath)
        {
            try
            {
                // Only file renames get the PDS rewrite on MVS; RenameFolder passes both paths
                // unchanged.
                if (m_FileSystem == Server.eFileSystem.MVS)
                    m_IOMFileService.RenameFile(ConvertPathToPDS(oldPath), ConvertPathToPDS(newPath));
                else
                    m_IOMFileService.RenameFile(oldPath, newPath);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public void RenameFolder(string oldPath, string newPath)
        {
            try
            {
                m_IOMFileService.RenameFile(oldPath, newPath);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public string CreateDirectory(string parentPath, string name)
        {
            try
            {
                // Returns whatever path string the service reports for the new directory.
                return m_IOMFileService.MakeDirectory(parentPath, name);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public void CreateFile(string remotePath)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);

            GARRETRAFileTransfer transfer = new GARRETRAFileTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler,
                m_TransferProgressData);

            transfer.CreateFile(remotePath);
        }

        public void Clear()
        {
            // Empties the instance listing cache and the static bound-library cache, so every
            // instance lists again.
            m_ListFilesData = null;
            s_BLCache.Clear();
        }

        // Returns first non-null trunk of the provided path
        public string ResolveRootPath(string path)
        {
            // The path goes through the same rewriting as Populate, so "C:" is listed as "C:\".
            GARRETRA.FileServiceListFilesMode flMode = PrepareListFilesCall(ref path);

            // No fields are requested, only the listed path is needed
            Array mask = Array.CreateInstance(typeof(bool), 6);

            // With every field turned off, the call asks for no entry data and only listedPath is
            // used.
            for (int i=0; i<6; i++)
                mask.SetValue(false, i);

            // Parameters
            string listedPath;
            Array names;
            Array typeNames;
            Array typeCategories;
            long[] sizes;
            Array modTimes;
            Array engines;

            try
            {
                ListFiles(m_IOMFileService, path, flMode, ref mask,
                    out listedPath, out names, out typeNames, out typeCategories, out sizes, out modTimes, out engines);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }

            return listedPath;
        }

        /// <summary>
        /// Copies the selected file on the server to a local file
        /// </summary>
        public void GetFile(string remotePath, string localPath, Server.eTransferMode mode)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);
            GARRETRAFileTransfer transfer;

            // Binary mode uses the binary transfer, and every other mode uses the text transfer.
            // The same choice is made in PutFile, TransferFile and GetPartialFile.
            if (mode == Server.eTransferMode.Binary)
                transfer = new GARRETRABinaryTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);
            else
                transfer = new GARRETRATextTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);

            transfer.GetFile(remotePath, localPath, mode);
        }

        /// <summary>
        ///  Copies a local file to the server and returns the assigned fileref name
        /// </summary>
        public string PutFile(string remotePath, string localPath, Server.eTransferMode mode)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);
            GARRETRAFileTransfer transfer;

            if (mode == Server.eTransferMode.Binary)
                transfer = new GARRETRABinaryTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);
            else
                transfer = new GARRETRATextTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);

            return transfer.PutFile(remotePath, localPath);
        }

        public void TransferFile(GARRETRAFileService srcFS, string srcPath, string destPath, Server.eTransferMode mode)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);
            GARRETRAFileTransfer transfer;

            if (mode == Server.eTransferMode.Binary)
                transfer = new GARRETRABinaryTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);
            else
                transfer = new GARRETRATextTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);

            // The destination side uses this service and its MVS flag, while the source side uses
            // the other instance's service and file system.
            bool isSrcMVS = (srcFS.m_FileSystem == Server.eFileSystem.MVS);
            transfer.TransferFile(srcFS.m_IOMFileService, isSrcMVS, srcPath, destPath);
        }

        public void PutText(string remotePath, string text)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);

            // Always a text transfer, whatever mode other calls use.
            GARRETRATextTransfer transfer = new GARRETRATextTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler,
                m_TransferProgressData);
            transfer.PutText(remotePath, text);
        }

        internal TransferProgressEventHandler TransferProgressEventHandler
        {
            get { return m_TransferProgressEventHandler; }
            set
            {
                if (m_TransferProgressEventHandler != value)
                    m_TransferProgressEventHandler = value;
            }
        }

        internal object TransferProgressData
        {
            get { return m_TransferProgressData; }
            set { if (m_TransferProgressData != value)
                      m_TransferProgressData = value; }
        }

        // Unix based servers don't handle partial reads unless paging is enabled, in which case MVS handling breaks
        // Therefore we need to provide our own methods to do it

        public void GetPartialFile(string remotePath, string localPath, Server.eTransferMode mode, long count)
        {
            bool isMVS = (m_FileSystem == Server.eFileSystem.MVS);
            GARRETRAFileTransfer transfer;

            if (mode == Server.eTransferMode.Binary)
                transfer = new GARRETRABinaryTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);
            else
                transfer = new GARRETRATextTransfer(m_IOMFileService, isMVS, m_TransferProgressEventHandler, m_TransferProgressData);

            transfer.GetPartialFile(remotePath, localPath, count);
        }

        /// <summary>
        /// Lists an MVS library and keeps the names of entries whose category is MFile and whose
        /// type name is exactly "SASBOUND", compared case-sensitively. Results are cached by the
        /// exact path string, an empty list included. A cache hit returns the same List instance
        /// each time.
        /// </summary>
        public List<string> GetBoundLibraries(string path)
        {
            if (m_FileSystem != Server.eFileSystem.MVS)
                throw new InvalidOperationException("Bound Libraries only valid for classic MVS filesystem");

            if (s_BLCache.ContainsKey(path))
                return s_BLCache[path];

            GARRETRA.FileServiceListFilesMode flMode = GARRETRA.FileServiceListFilesMode.FileServiceListFilesModeMVSAllocationLevel;

            Array mask = Array.CreateInstance(typeof(bool), 6);

            // Turns on the first five listing fields and leaves the sixth off, as ListFilesData
            // does.
            for (int i = 0; i < 5; i++)
                mask.SetValue(true, i);
            mask.SetValue(false, 5);
            
            // Parameters
            string listedPath;
            Array names;
            Array typeNames;
            Array typeCategories;
            long[] sizes;
            Array modTimes;
            Array engines;

            try
            {
                ListFiles(m_IOMFileService, path, flMode, ref mask,
                    out listedPath, out names, out typeNames, out typeCategories, out sizes, out modTimes, out engines);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }

            List<string> list = new List<string>();

            int cNum = names.Length;

            for (int i = 0; i < cNum; i++)
            {
                if ((GARRETRA.FileServiceTypeCategory)typeCategories.GetValue(i) == GARRETRA.FileServiceTypeCategory.FileServiceTypeCategoryMFile && 
                    (string)typeNames.GetValue(i) == "SASBOUND")
                    list.Add((string)names.GetValue(i));
            }

            s_BLCache[path] = list;

            return list;
        }

        // Given a fileref, derives the path that it targets on this file service
        public string PathFromFileref(string fileref)
        {
            // Get results for the desired fields
            Array mask = Array.CreateInstance(typeof(bool), 4);

            // Only the filerefs and paths arrays are read below.
            mask.SetValue(true, 0);
            mask.SetValue(false, 1);
            mask.SetValue(true, 2);
            mask.SetValue(false, 3);

            Array filerefs;
            Array fileDesignators;
            Array paths;
            Array accessMethods;

            try
            {
                m_IOMFileService.ListFilerefs(ref mask, out filerefs, out fileDesignators, out paths, out accessMethods);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }

            int index = 0;

            // index follows the position in filerefs so that the matching path can be taken from
            // the parallel paths array.
            foreach (string fr in filerefs)
            {
                if (fr == fileref)
                    return (string)paths.GetValue(index);
                index++;
            }

            return null;
        }

        public Server.eFileSystem FileSystem
        {
            get { return m_FileSystem; }
        }

        /// <summary>
        /// Rewrites at the first '/' only: "A.B/C" becomes "A.B(C)", "A/B/C" becomes "A(B/C)", and
        /// a path with no slash comes back unchanged.
        /// </summary>
        private static string ConvertPathToPDS(string inPath)
        {
            int offset = inPath.IndexOf('/');

            if (offset != -1)
                return string.Format(CultureInfo.InvariantCulture, "{0}({1})", inPath.Substring(0, offset),
                    inPath.Substring(offset + 1));

            return inPath;
        }
    }

    // Helper class to decouple all the List Files fields
    internal class ListFilesData
    {
        /// <summary>
        /// The path as the caller passed it to Populate, before any rewriting, so it can be used
        /// for the cache check.
        /// </summary>
        internal string m_Path;
        /// <summary>
        /// Path reported by the server, used as the parent when Folder paths are built.
        /// </summary>
        internal string m_ListedPath;

        internal Array m_Names;
        internal Array m_TypeNames;
        internal Array m_TypeCategories;
        internal long[] m_Sizes;
        internal Array m_ModTimes;
        internal Array m_Engines;
        
        /// <summary>
        /// Passed by ref to the service, which may replace it.
        /// </summary>
        internal Array m_Mask;

        internal ListFilesData(string path)
        {
            m_Path = path;

            // Get the five basic fields - Name (0), Type (1), TypeCategory (2), Size (3), ModTime (4)
            m_Mask = Array.CreateInstance(typeof(bool), 6);
            for (int i = 0; i < 5; i++)
                m_Mask.SetValue(true, i);
            m_Mask.SetValue(false, 5);
        }
    }
}
