/*
 * Copies file contents as raw bytes in three directions: remote to local (GetFile), local to
 * remote (PutFile) and remote to remote (TransferFile). Each method first lets the base class run
 * its own version, then opens streams on the members it uses afterwards. It pumps chunks of up to
 * m_BufferSize bytes until a read comes back empty. After every chunk FireTransferProgress reports
 * the running total, and its handler can abort the copy and choose whether the partial output is
 * deleted. Streams are closed and filerefs deassigned in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using GARRETRA;

namespace GARRETRA.EC.Directory.Model
{
    internal class GARRETRABinaryTransfer : GARRETRAFileTransfer
    {
        public GARRETRABinaryTransfer(IFileService fs, bool isMVS, TransferProgressEventHandler transferProgressEventHandler, object transferProgressData)
            : base(fs, isMVS, transferProgressEventHandler, transferProgressData)
        {
        }

        public override void GetFile(string remotePath, string localPath, Server.eTransferMode mode)
        {
            BinaryWriter bw = null;
            GARRETRA.IBinaryStream ibs = null;

            // The base call runs first, and m_FileStream, m_Fileref and m_AssignedName are used
            // afterwards as it leaves them.
            base.GetFile(remotePath, localPath, mode);

            try
            {
                bw = new BinaryWriter(m_FileStream);
                ibs = m_Fileref.OpenBinaryStream(GARRETRA.StreamOpenMode.StreamRead);

                long filesize;
                try
                {
                    // A size that cannot be read or converted becomes -1, which progress handlers
                    // receive as the total, so the copy still runs without a known length.
                    IFileInfo ifiSrc = (IFileInfo)m_Fileref;
                    filesize = Convert.ToInt64(ifiSrc.Filesize);
                }
                catch
                {
                    filesize = -1;
                }

                long count=0;
                bool fTransferAborted = false, fDeleteLocal = true;
                while (!fTransferAborted)
                {
                    Array buff;
                    // Each read asks for up to m_BufferSize bytes, and an empty array marks the
                    // end of the remote data. For example, with a 4096-byte buffer and a
                    // 10000-byte file read in full chunks, progress is reported at 4096, 8192 and
                    // 10000 bytes before the empty read stops the loop.
                    ibs.Read(m_BufferSize, out buff);
                    if (buff.Length == 0)
                        break;
                    bw.Write((byte[])buff, 0, buff.Length);

                    count += buff.Length;
                    // The handler may set fTransferAborted to end the loop after this chunk, and
                    // may clear fDeleteLocal to keep the partial file.
                    FireTransferProgress(count, filesize, ref fTransferAborted, ref fDeleteLocal);
                }

                if (fTransferAborted)
                {
                    // The writer and stream are closed and set to null before the local file is
                    // deleted, so the file is no longer held open and the finally block does not
                    // close them again.
                    if (bw != null)
                    {
                        bw.Close();
                        bw = null;
                    }
                    if (m_FileStream != null)
                    {
                        m_FileStream.Close();
                        m_FileStream = null;
                    }
                    if (fDeleteLocal)
                        DeleteLocalOutputFile(localPath);
                }
            }
            catch (System.Exception ex)
            {
                // Any failure, including one during abort cleanup, is rethrown as an SDSException
                // that carries the original exception.
                throw new SDSException(eErrorCode.GARRETRAOperation, ex);
            }
            finally
            {
                // Cleanup runs on success, abort and failure alike. On abort, m_AssignedName is
                // still set in this method, so the fileref is deassigned here.
                if (ibs != null)
                    ibs.Close();
                if (m_AssignedName != null)
                    m_FS.DeassignFileref(m_AssignedName);
                if (bw != null)
                    bw.Close();
                if (m_FileStream != null)
                    m_FileStream.Close();
            }
        }

        public override string PutFile(string remotePath, string localPath)
        {
            BinaryReader br = null;
            GARRETRA.IBinaryStream ibs = null;

            base.PutFile(remotePath, localPath);

            try
            {
                br = new BinaryReader(m_FileStream);
                ibs = m_Fileref.OpenBinaryStream(GARRETRA.StreamOpenMode.StreamCreate);

                long filesize;
                try
                {
                    // The local stream length is used as the total, and a stream that cannot
                    // report its length gives -1.
                    filesize = m_FileStream.Length;
                }
                catch
                {
                    filesize = -1;
                }

                long count = 0;
                Array buff = Array.CreateInstance(typeof(byte), m_BufferSize);
                bool fTransferAborted = false, fDeleteRemote = true;
                while (!fTransferAborted)
                {
                    // ReadBytes returns a shorter array for the final piece and an empty one at
                    // end of file, which ends the loop.
                    buff = br.ReadBytes(m_BufferSize);
                    if (buff.Length == 0)
                        break;
                    ibs.Write(ref buff);

                    count += buff.Length;
                    FireTransferProgress(count, filesize, ref fTransferAborted, ref fDeleteRemote);
                }

                if (fTransferAborted)
                {
                    // The remote stream is closed and the fileref deassigned before the remote
                    // output is deleted. m_AssignedName is nulled so the finally block does not
                    // deassign it twice.
                    if (ibs != null)
                    {
                        ibs.Close();
                        ibs = null;
                    }
                    if (m_AssignedName != null && remotePath != null)
                    {
                        m_FS.DeassignFileref(m_AssignedName);
                        m_AssignedName = null;
                    }
                    if (fDeleteRemote)
                        DeleteRemoteOutputFile(remotePath);
                }
            }
            catch (System.Exception ex)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, ex);
            }
            finally
            {
                if (ibs != null)
                    ibs.Close();
                if (m_AssignedName != null && remotePath != null)
                    m_FS.DeassignFileref(m_AssignedName);
                if (br != null)
                    br.Close();
                if (m_FileStream != null)
                    m_FileStream.Close();
            }

            // After an abort m_AssignedName has been set to null, so callers get null instead of
            // the assigned name.
            return m_AssignedName;
        }

        /// <summary>
        /// Copies between two remote filerefs, with srcFS holding the source. Unlike GetFile and
        /// PutFile, exceptions are not wrapped and reach the caller as thrown.
        /// </summary>
        public override void TransferFile(IFileService srcFS, bool isSrcMVS, string srcPath, string destPath)
        {
            Debug.Assert(destPath != null);

            GARRETRA.IBinaryStream ibsSrc = null;
            GARRETRA.IBinaryStream ibsDest = null;

            base.TransferFile(srcFS, isSrcMVS, srcPath, destPath);
            Debug.Assert(m_Fileref != null);

            try
            {
                ibsSrc = m_SrcFileref.OpenBinaryStream(GARRETRA.StreamOpenMode.StreamRead);
                ibsDest = m_Fileref.OpenBinaryStream(GARRETRA.StreamOpenMode.StreamCreate);

                long filesize;
                try
                {
                    IFileInfo ifiSrc = (IFileInfo)m_SrcFileref;
                    filesize = Convert.ToInt64(ifiSrc.Filesize);
                }
                catch
                {
                    filesize = -1;
                }

                long count = 0;
                bool fTransferAborted = false, fDeleteDest = true;
                while (!fTransferAborted)
                {
                    Array buff;
                    ibsSrc.Read(m_BufferSize, out buff);
                    if (buff.Length == 0)
                        break;
                    ibsDest.Write(ref buff);

                    count += buff.Length;
                    FireTransferProgress(count, filesize, ref fTransferAborted, ref fDeleteDest);
                }

                if (fTransferAborted)
                {
                    if (ibsDest != null)
                    {
                        ibsDest.Close();
                        ibsDest = null;
                    }
                    if (m_AssignedName != null)
                    {
                        m_FS.DeassignFileref(m_AssignedName);
                        m_AssignedName = null;
                    }
                    if (fDeleteDest)
                        DeleteRemoteOutputFile(destPath);
                }
            }
            finally
            {
                if (ibsSrc != null)
                    ibsSrc.Close();

                if (ibsDest != null)
                    ibsDest.Close();

                // The source fileref was assigned on srcFS, so it is deassigned there, while the
                // destination fileref goes through m_FS.
                if (m_SrcAssignedName != null)
                    srcFS.DeassignFileref(m_SrcAssignedName);

                if (m_AssignedName != null)
                    m_FS.DeassignFileref(m_AssignedName);
            }
        }

        public override void GetPartialFile(string remotePath, string localPath, long count)
        {
            // Runs a full GetFile in Binary mode.
            GetFile(remotePath, localPath, Server.eTransferMode.Binary);
        }
    }
}
