/*
 * Prepares one transfer between a local file and a remote file, or between two remote files. It
 * rewrites MVS paths and picks host options with PrepareMVSFileref, assigns filerefs through the
 * service, and opens the local FileStream that Dispose later closes. The virtual methods only do
 * this setup and store the filerefs, assigned names and stream in protected fields. Progress goes
 * out through the TransferProgress event, which the handler passed to the constructor is joined
 * to, and listeners can cancel through FireTransferProgress.
 */
using System;

using System.IO;

using System.Globalization;

namespace GARRETRA.EC.Directory.Model
{
    // Event Handler for TransferProgress
    internal delegate void TransferProgressEventHandler(TransferProgressEventArgs args);

    /// <summary>
    /// Base transfer assigns the remote fileref and opens the local stream; data is copied by
    /// GARRETRABinaryTransfer and GARRETRATextTransfer.
    /// </summary>
    class GARRETRAFileTransfer : IDisposable
    {
        protected GARRETRA.IFileService m_FS;
        protected GARRETRA.IFileref m_Fileref;
        protected GARRETRA.IFileref m_SrcFileref;
        protected FileStream m_FileStream;
        protected const int c_MVSOptimalLRECL = 27994;
        protected const int c_MVSMaxLRECL = 32760;

        protected bool m_fMVS;
        protected bool m_fDisposed = false;

        /// <summary>
        /// One counter shared by every instance, raised on each PrepareMVSFileref call that builds
        /// a logical name, giving TMP0, TMP1 and so on.
        /// </summary>
        private static int s_Sequence = 0;

        protected string m_AssignedName;
        protected string m_SrcAssignedName;

        protected TransferProgressEventHandler m_TransferProgressEventHandler;
        protected object m_TransferProgressData;

        protected const int c_DefaultBufferSize = 32767;
        protected const int c_MVSBufferSize = 27994;

        /// <summary>
        /// Starts at 32767 and can be changed by derived classes.
        /// </summary>
        protected int m_BufferSize = c_DefaultBufferSize;

        public GARRETRAFileTransfer(GARRETRA.IFileService fs, bool isMVS, TransferProgressEventHandler transferProgressEventHandler, object transferProgressData)
        {
            m_FS = fs;
            m_fMVS = isMVS;

            m_TransferProgressEventHandler = transferProgressEventHandler;

            // Joining the handler here means FireTransferProgress reaches it without any further
            // wiring.
            if (m_TransferProgressEventHandler != null)
                this.TransferProgress += m_TransferProgressEventHandler;

            m_TransferProgressData = transferProgressData;
        }

        public virtual void GetFile(string remotePath, string localPath, Server.eTransferMode mode)
        {
            // Prepare Mvs if necessary
            string lrefName = "";
            string hostOptions = "";
            if (m_fMVS)         
                PrepareMVSFileref(false, ref lrefName, ref hostOptions, ref remotePath); 

            try
            {
                // An empty logical name and empty host options are sent as they are when the
                // server is not MVS. FileMode.Create replaces any local file already at localPath.
                m_Fileref = m_FS.AssignFileref(lrefName, "DISK", remotePath, hostOptions, out m_AssignedName);
                m_FileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public virtual string PutFile(string remotePath, string localPath)
        {
            // Prepare Mvs if necessary
            string lrefName = "";
            string hostOptions = "";

            if (m_fMVS)
            {
                PrepareMVSFileref(true, ref lrefName, ref hostOptions, ref remotePath);

            }
            try
            {
                // A null remotePath assigns a TEMP fileref instead of DISK. On MVS,
                // PrepareMVSFileref gives such a path a TMP name and variable-record write
                // options. The name the server assigns is returned.
                m_Fileref = m_FS.AssignFileref(lrefName, remotePath == null ? "TEMP" : "DISK", remotePath, hostOptions, out m_AssignedName);
                m_FileStream = new FileStream(localPath, FileMode.Open, FileAccess.Read);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }

            return m_AssignedName;
        }

        public virtual void TransferFile(GARRETRA.IFileService srcFS, bool isSrcMVS, string srcPath, string destPath)
        {
            // Prepare Mvs if necessary
            string srcLrefName = "";
            string destLrefName = "";
            string SrchostOptions = "";
            string DesthostOptions = "";

            // The source is prepared as a read and the destination as a write, so only the
            // destination gets the write options and the 8-character check.
            if (isSrcMVS)
                PrepareMVSFileref(false, ref srcLrefName, ref SrchostOptions, ref srcPath);

            if (m_fMVS)
                PrepareMVSFileref(true, ref destLrefName, ref DesthostOptions, ref destPath);

            try
            {
                m_SrcFileref = srcFS.AssignFileref(srcLrefName, "DISK", srcPath, SrchostOptions, out m_SrcAssignedName);
                m_Fileref = m_FS.AssignFileref(destLrefName, "DISK", destPath, DesthostOptions, out m_AssignedName);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public virtual void CreateFile(string remotePath)
        {
            string lrefName = "";
            string hostOptions = "";

            GARRETRA.IBinaryStream bs = null;

            // Prepare Mvs if necessary
            if (m_fMVS)
                PrepareMVSFileref(true, ref lrefName, ref hostOptions, ref remotePath);
            try
            {
                // Opening in create mode and closing at once leaves an empty remote file.
                m_Fileref = m_FS.AssignFileref(lrefName, "DISK", remotePath, hostOptions, out m_AssignedName);

                bs = m_Fileref.OpenBinaryStream(GARRETRA.StreamOpenMode.StreamOpenModeCreate);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                // The finally block runs on success and on failure, closing the stream and then
                // deassigning the fileref.
                if (bs != null)
                    bs.Close();

                if (m_AssignedName != null)
                    m_FS.DeassignFileref(m_AssignedName);
            }
        }

        public virtual void DeleteLocalOutputFile(string localPath)
        {
            // Errors from deleting the local file are swallowed.
            try
            {
                if (System.IO.File.Exists(localPath))
                    System.IO.File.Delete(localPath);
            }
            catch { }
        }

        public virtual void DeleteRemoteOutputFile(string remotePath)
        {
            // Prepare Mvs if necessary
            string lrefName = "";
            string hostOptions = "";

            // Only the PDS rewrite of remotePath matters here; the logical name and options that
            // are produced are not sent to DeleteFile.
            if (m_fMVS)
                PrepareMVSFileref(false, ref lrefName, ref hostOptions, ref remotePath);

            try
            {
                m_FS.DeleteFile(remotePath);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        public virtual void GetPartialFile(string remotePath, string localPath, long count)
        {
            // Prepare Mvs if necessary
            string lrefName = "";
            string hostOptions = "";

            if (m_fMVS)
                PrepareMVSFileref(false, ref lrefName, ref hostOptions, ref remotePath);
            try
            {
                m_Fileref = m_FS.AssignFileref(lrefName, "DISK", remotePath, hostOptions, out m_AssignedName);
                m_FileStream = new FileStream(localPath, FileMode.Create, FileAccess.Write);
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
        }

        // Dispose-Finalize pattern
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_fDisposed)
            {
                // The flag is set first, so a second Dispose does nothing.
                m_fDisposed = true;

                // TransferFile and CreateFile never open a local stream.
                if (disposing && m_FileStream != null)
                    m_FileStream.Dispose();
            }
        }

        #region "Utility Functions"

        /// <summary>
        /// A path with two or more '/' characters, such as "/u/x", is returned untouched with no
        /// logical name. Otherwise a TMPn name is assigned. A null path gets the write options.
        /// "LIB/MEM" becomes "LIB(MEM)" with empty options. For a write with no slash, the options
        /// are set and each dot-separated qualifier is checked. A read with no slash keeps the
        /// caller's options.
        /// </summary>
        protected static void PrepareMVSFileref(bool isWriteOperation, ref string logicalName, ref string hostOptions, ref string path)
        {
            if (path != null && path.Split('/').Length > 2)
                return;

            logicalName = "TMP" + (s_Sequence++);

            if (path == null)
            {
                hostOptions = string.Format(CultureInfo.InvariantCulture, "DISP=REP RECFM=VB LRECL={0}", c_MVSOptimalLRECL);
                return;
            }

            int offset = path.IndexOf('/');

            if (offset != -1)
            {
                path = string.Format(CultureInfo.InvariantCulture, "{0}({1})", path.Substring(0, offset), 
                    path.Substring(offset + 1));
                hostOptions = "";
            }
            else if (isWriteOperation)
            {
                // We adopt some preset options for writing to MVS
                hostOptions = string.Format(CultureInfo.InvariantCulture, "DISP=REP RECFM=VB LRECL={0}", c_MVSOptimalLRECL);

              
                // Scan for > 8 character tokens
                string[] nodes = path.Split('.');

                foreach (string s in nodes)
                {
                    // For example "USER.LONGNAME12.DATA" fails because "LONGNAME12" has 10
                    // characters.
                    if (s.Length > 8)
                    {
                        string msg = string.Format(CultureInfo.InvariantCulture,
                            "Invalid MVS filename. The token [{0}] in the path {1} exceeds 8 characters",
                            s, path);
                        throw new SDSException(eErrorCode.InvalidMVSFileName, msg);
                    }
                }
            }
        }

        #endregion

        public event TransferProgressEventHandler TransferProgress;

        /// <summary>
        /// Raises the event with the current cancel flag and the stored progress data, then copies
        /// back the cancel and delete-on-cancel values the listeners set. With no listeners, both
        /// ref values stay as they were.
        /// </summary>
        internal void FireTransferProgress(long bytesSoFar, long totalBytes, ref bool cancelFlag, ref bool deleteFileOnCancel)
        {
            if (TransferProgress != null)
            {
                TransferProgressEventArgs args = new TransferProgressEventArgs(bytesSoFar, totalBytes, m_TransferProgressData, cancelFlag);
                TransferProgress(args);

                cancelFlag = args.CancelFlag;
                deleteFileOnCancel = args.DeleteFileOnCancel;
            }
        }
    }
}
