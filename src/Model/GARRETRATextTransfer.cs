using System;
using System.IO;
using GARRETRA;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This class transfers TEXT data to and from GARRETRA servers using the IOM.
    /// </summary>
    internal class GARRETRATextTransfer : GARRETRAFileTransfer
    {
        /// <summary>
        /// Constructs a GARRETRATextTransfer object.
        /// </summary>
        /// <param name="fs">Used to create filerefs.</param>
        /// <param name="isMVS">Indicates whether the GARRETRA server is MVS.</param>
        /// <param name="transferProgressEventHandler">Used to report progress during GetFile and PutFile operations.  May be null to indicate no progress reporting.</param>
        /// <param name="transferProgressData">Used to pass user data during the TransferProgress event.</param>
        public GARRETRATextTransfer(GARRETRA.IFileService fs, bool isMVS, TransferProgressEventHandler transferProgressEventHandler, object transferProgressData) : base(fs, isMVS, transferProgressEventHandler, transferProgressData) { }
        /// <summary>
        /// Uses the IOM to transfer a TEXT file from a GARRETRA server.
        /// If a deferred transfer is in progress the transfer is automatically cancelled/aborted.
        /// </summary>
        /// <param name="remotePath">Full path and name of remote TEXT file.</param>
        /// <param name="localPath">Full path and name of the local file.</param>
        /// <param name="mode">Unused parameter. This information must be set in the constructor.</param>
        public override void GetFile(string remotePath, string localPath, Server.eTransferMode mode)
        {
            // The base call assigns m_Fileref and m_AssignedName and opens m_FileStream;
            // everything below depends on those fields being set first.
            base.GetFile(remotePath, localPath, mode);

            StreamWriter outFile = null;
            ITextStream tsInFile = null;
            bool fDeleteFile = false;

            // On MVS a buffer size of zero is passed to OpenTextStream; other hosts use
            // c_DefaultBufferSize.
            int bufferSize = (m_fMVS) ? 0 : c_DefaultBufferSize;

            try
            {
                // Local output is always written as UTF-8, whatever encoding the server file used.
                outFile = new StreamWriter(m_FileStream, System.Text.Encoding.UTF8);
                tsInFile = m_Fileref.OpenTextStream(StreamOpenMode.StreamOpenForRead, bufferSize);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                tsInFile.Separator = "\r\n";

                long finalLength, amountDone;
                try
                {
                    // This assumes a filetype of file
                    IFileInfo fileinfo = (IFileInfo)m_Fileref;
                    // Filesize is read only to drive progress; if the fileref cannot be cast or
                    // the size cannot be converted, -1 is reported as the total.
                    finalLength = System.Convert.ToInt64(fileinfo.Filesize);
                }
                catch
                {
                    finalLength = -1;
                }
                amountDone = 0;
                // Lines are pulled in batches of up to 1000 per round trip, and progress is fired
                // once per batch.
                int linesToRead = 1000;

                Array lineLengths = new string[linesToRead];
                Array lines = new string[linesToRead];

                bool fCancel = false, fDeleteOnCancel = true;
                while (!fCancel)
                {
                    // Both arrays are cleared before every ReadLines call, so a short final batch
                    // starts from empty arrays.
                    System.Array.Clear(lineLengths, 0, lineLengths.Length);
                    System.Array.Clear(lines, 0, lines.Length);
                    tsInFile.ReadLines(linesToRead, out lineLengths, out lines);
                    foreach (string line in lines)
                    {
                        outFile.WriteLine(line);
                        // amountDone counts characters, not bytes, and excludes the line
                        // separators, so it can stay below finalLength even when the whole file
                        // has been copied.
                        amountDone += line.Length;
                    }
                    FireTransferProgress(amountDone, finalLength, ref fCancel, ref fDeleteOnCancel);
                    // A batch shorter than linesToRead marks end of file. A file whose length is
                    // an exact multiple of 1000 lines takes one more pass that returns zero lines.
                    if ((lines.Length < linesToRead) || (lines.Length == 0)) { break; }
                }

                // On cancel the writer and stream are closed and set to null here, so the finally
                // block does not close them again. The local file is deleted only when the handler
                // left the delete flag set.
                if (fCancel)
                {
                    if (outFile != null)
                    {
                        outFile.Close();
                        outFile = null;
                    }
                    if (m_FileStream != null)
                    {
                        m_FileStream.Close();
                        m_FileStream = null;
                        if (fDeleteOnCancel) { DeleteLocalOutputFile(localPath); }
                    }
                }

            }
            catch (Exception e)
            {
                // Any failure removes the partial local file in the finally block. The error is
                // then wrapped as GARRETRAOperation.
                fDeleteFile = true;
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                if (tsInFile != null) { tsInFile.Close(); };
                // The fileref is deassigned on every exit path, including cancel and error.
                if (m_AssignedName != null) { m_FS.DeassignFileref(m_AssignedName); };
                if (outFile != null) { outFile.Close(); }
                if (m_FileStream != null)
                {
                    m_FileStream.Close();
                    if (fDeleteFile == true) { DeleteLocalOutputFile(localPath); }
                }
            }
        }

        /// <summary>
        /// Uses the IOM to transfer a TEXT file to a GARRETRA server.
        /// If a deferred transfer is in progress the transfer is automatically aborted/cancelled.
        /// </summary>
        /// <param name="remotePath">Full path and name of remote TEXT file.</param>
        /// <param name="localPath">Full path and name of the local file.</param>
        /// <returns>The name of an IOM fileref pointing to the remote TEXT file that was created.</returns>
        public override string PutFile(string remotePath, string localPath)
        {
            // The base call sets up the fileref and opens the local m_FileStream for reading.
            base.PutFile(remotePath, localPath);

            StreamReader inFile = null;
            ITextStream tsTextFile = null;
            int numRead = 0, lineNumber = 1;

            int bufferSize = (m_fMVS) ? 0 : c_DefaultBufferSize;

            try
            {
                // The local file is read with the system default encoding unless a byte order mark
                // is found, in which case the BOM encoding is used.
                inFile = new StreamReader(m_FileStream, System.Text.Encoding.Default, true);
                tsTextFile = m_Fileref.OpenTextStream(StreamOpenMode.StreamOpenForInputOutput, bufferSize);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                tsTextFile.Separator = "\r\n";  

                long finalLength, amountDone;
                try
                {
                    finalLength = m_FileStream.Length;
                }
                catch
                {
                    finalLength = -1;
                }

                amountDone = 0;
                IOMTextBuffer buffer;
                bool fCancel = false, fDeleteOnCancel=true;
                // Text goes out in chunks of m_BufferSize characters rather than by line;
                // lineNumber counts chunks, and the error message below reports that count.
                buffer = new IOMTextBuffer(m_BufferSize);
                while(!fCancel)
                {
                    numRead = inFile.ReadBlock(buffer.Buffer, buffer.InsertPos, buffer.FreeSpace);
                    if (numRead == 0) { break; }
                    buffer.AmountAdded = numRead;
                    // This sends the chunk just read, using the buffer's own text.
                    tsTextFile.Write(buffer.ToString());
                    lineNumber++;
                    amountDone += numRead;

                    FireTransferProgress(amountDone, finalLength, ref fCancel, ref fDeleteOnCancel);
                }

                if (fCancel)
                {
                    if (tsTextFile != null) 
                    { 
                        tsTextFile.Close();
                        tsTextFile = null;
                    };
                    // On cancel the remote stream is closed and the fileref released before the
                    // remote file is deleted. m_AssignedName is set to null, so the finally block
                    // skips a second deassign.
                    if (m_AssignedName != null && remotePath != null)
                    {
                        m_FS.DeassignFileref(m_AssignedName);
                        m_AssignedName = null;
                    };
                    if (fDeleteOnCancel) { DeleteRemoteOutputFile(remotePath); }
                }
                else
                {
                    // write out any remaining characters
                    if (buffer.Count > 0) { tsTextFile.Write(buffer.ToString()); }
                }


                // The fileref name is returned, but the finally block below deassigns it before
                // the caller receives it.
                return m_AssignedName;
            }
            catch (Exception e)
            {
                // SDSException instances are rethrown unchanged so they are not wrapped twice.
                if (e is SDSException) { throw; } 
                // On MVS, a chunk longer than 27994 characters at the point of failure is reported
                // as a line-length error rather than a general GARRETRA failure.
                if (m_fMVS && numRead > c_MVSOptimalLRECL)
                {
                    string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Maximum line length exceeded. Line #{0} contains {1} characters.", lineNumber, numRead);
                    throw new SDSException(eErrorCode.MaxTextLineLengthExceeded, msg);
                }
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                if (tsTextFile != null) { tsTextFile.Close(); };
                if (m_AssignedName != null && remotePath != null) 
                { 
                    m_FS.DeassignFileref(m_AssignedName);
                }
                if (inFile != null) { inFile.Close(); }
                if (m_FileStream != null) { m_FileStream.Close(); }
            }
        }

        /// <summary>
        /// Uses the IOM to transfer a TEXT file from one GARRETRA server to another.
        /// If a deferred transfer is in progress the transfer is automatically cancelled/aborted.
        /// </summary>
        /// <param name="srcFS">Source file service</param>
        /// <param name="isSrcMVS">Identifies whether or not the source is an MVS environment.</param>        
        /// <param name="srcPath">Source path.</param>
        /// <param name="destPath">Target path.</param>
        public override void TransferFile(GARRETRA.IFileService srcFS, bool isSrcMVS, string srcPath, string destPath)
        {
            ITextStream srcTsTextFile = null;
            ITextStream destTsTextFile = null;
            int lineNumber = 1;

            int srcBufferSize = (isSrcMVS) ? 0 : c_DefaultBufferSize;
            int destBufferSize = (m_fMVS) ? 0 : c_DefaultBufferSize;

            string currentLine = "";

            // The base call assigns both m_SrcFileref and m_Fileref. The stream variables are
            // declared before it, so the finally block can always test them.
            base.TransferFile(srcFS, isSrcMVS, srcPath, destPath);

            try
            {
                srcTsTextFile = m_SrcFileref.OpenTextStream(StreamOpenMode.StreamOpenForRead, srcBufferSize);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                srcTsTextFile.Separator = "\r\n";  

                destTsTextFile = m_Fileref.OpenTextStream(StreamOpenMode.StreamOpenForInputOutput, destBufferSize);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                destTsTextFile.Separator = "\r\n";  

                long finalLength, amountDone;
                try
                {
                    // This assumes a filetype of file
                    IFileInfo fileinfo = (IFileInfo)m_SrcFileref; 
                    finalLength = System.Convert.ToInt64(fileinfo.Filesize);
                }
                catch
                {
                    finalLength = -1;
                }

                amountDone = 0;
                IOMTextBuffer buffer = new IOMTextBuffer(m_BufferSize);
                bool fCancel = false, fDeleteOnCancel = true;
                while (!fCancel)
                {
                    // Read asks for at most FreeSpace characters, so the copy below fits the
                    // buffer. An empty result ends the transfer.
                    currentLine = srcTsTextFile.Read(buffer.FreeSpace);
                    if(currentLine.Length == 0) { break; }
                    currentLine.CopyTo(0, buffer.Buffer, buffer.InsertPos, currentLine.Length);
                    buffer.AmountAdded = currentLine.Length;

                    destTsTextFile.Write(buffer.ToString());
                    lineNumber++;
                    amountDone += currentLine.Length;

                    FireTransferProgress(amountDone, finalLength, ref fCancel, ref fDeleteOnCancel);
                }

                if (fCancel)
                {
                    if (destTsTextFile != null) 
                    { 
                        destTsTextFile.Close();
                        destTsTextFile = null;
                    };
                    if (m_AssignedName != null) 
                    { 
                        m_FS.DeassignFileref(m_AssignedName);
                        m_AssignedName = null;
                    }
                    // Only the destination file is removed on cancel; the source file is not
                    // changed.
                    if (fDeleteOnCancel) { DeleteRemoteOutputFile(destPath); }
                }
                else
                {
                    if (buffer.Count > 0) { destTsTextFile.Write(buffer.ToString()); }
                }
            }
            catch (Exception e)
            {
                if (e is SDSException) { throw; } 
                if (m_fMVS && currentLine.Length > c_MVSOptimalLRECL)
                {
                    string message = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Maximum line length exceeded. Line #{0} contains {1} characters.", lineNumber, currentLine.Length);
                    throw new SDSException(eErrorCode.MaxTextLineLengthExceeded, message);
                }
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                if (srcTsTextFile != null) { srcTsTextFile.Close(); }
                if (destTsTextFile != null) { destTsTextFile.Close(); }
                // Each fileref is deassigned through the file service that assigned it: the source
                // fileref through srcFS, the destination through m_FS.
                if (m_SrcAssignedName != null) { srcFS.DeassignFileref(m_SrcAssignedName); }
                if (m_AssignedName != null) { m_FS.DeassignFileref(m_AssignedName); }
            }
        }

        /// <summary>
        /// Uses the IOM to transfer a specified maximum number of characters from the beginning of a TEXT file from a GARRETRA server
        /// If a deferred transfer is in progress the transfer is automatically cancelled/aborted.
        /// </summary>
        /// <param name="remotePath">Full path and name of remote TEXT file.</param>
        /// <param name="localPath">Full path and name of the local file.</param>
        /// <param name="count">Number of characters</param>
        public override void GetPartialFile(string remotePath, string localPath, long count)
        {
            // Counts above Int32.MaxValue are clamped before calling the int overload, which
            // treats the value as a line limit.
            GetPartialFile(remotePath, localPath, (int)((count > Int32.MaxValue) ? Int32.MaxValue : count));
        }

        /// <summary>
        /// Copies text directly to a TEXT fileref
        /// </summary>
        /// <param name="remotePath">Full path and name of remote TEXT file.</param>
        /// <param name="text">Text to be written to the TEXT file.</param>
        public void PutText(string remotePath, string text)
        {
            string lrefName = "";
            string hostOptions = "";
            StringReader stringReader = null;
            ITextStream tsTextFile = null;
            int numRead = 0, lineNumber = 1;

            try
            {
                // On MVS the path, fileref name and host options are rewritten before the fileref is
                // assigned.
                if (m_fMVS) { PrepareMVSFileref(true, ref lrefName, ref hostOptions, ref remotePath); }     

                // With a null remotePath a TEMP fileref is assigned instead of a DISK file.
                m_Fileref = m_FS.AssignFileref(lrefName, (remotePath == null) ? "TEMP" : "DISK", remotePath, hostOptions, out m_AssignedName);
                stringReader = new StringReader(text);
                // A buffer size of 0 is always passed here, whatever the host.
                tsTextFile = m_Fileref.OpenTextStream(StreamOpenMode.StreamOpenForInputOutput, 0);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                tsTextFile.Separator = "\r\n";  

                IOMTextBuffer buffer = new IOMTextBuffer(m_BufferSize);
                while(true)
                {
                    numRead = stringReader.ReadBlock(buffer.Buffer, buffer.InsertPos, buffer.FreeSpace);
                    if (numRead == 0) { break; }
                    buffer.AmountAdded = numRead;
                    tsTextFile.Write(buffer.ToString());
                    lineNumber++;
                }

                if (buffer.Count > 0) { tsTextFile.Write(buffer.ToString()); }
            }
            catch (Exception e)
            {
                if (e is SDSException) { throw; } 
                if (m_fMVS && numRead > c_MVSOptimalLRECL)
                {
                    string msg = string.Format(System.Globalization.CultureInfo.InvariantCulture, "Maximum line length exceeded. Line #{0} contains {1} characters.", lineNumber, numRead);
                    throw new SDSException(eErrorCode.MaxTextLineLengthExceeded, msg);
                }
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                if (tsTextFile != null) { tsTextFile.Close(); };
                if (m_AssignedName != null) { m_FS.DeassignFileref(m_AssignedName); }
                if (stringReader != null) { stringReader.Close(); }
                if (m_FileStream != null) { m_FileStream.Close(); }
            }
        }

      

        /// <summary>
        /// Uses the IOM to transfer a specified maximum number of characters from the beginning of a TEXT file from a GARRETRA server
        /// If a deferred transfer is in progress the transfer is automatically cancelled/aborted.
        /// </summary>
        /// <param name="remotePath">Full path and name of remote TEXT file.</param>
        /// <param name="localPath">Full path and name of the local file.</param>
        /// <param name="nLines">Maximum number of lines to transfer, assuming all lines end with a carriage return line feed.</param>
        public void GetPartialFile(string remotePath, string localPath, int nLines)
        {
            // This goes through the base GetFile setup in Text mode, bypassing this class's
            // GetFile override.
            base.GetFile(remotePath, localPath, Server.eTransferMode.Text);
            
            StreamWriter outFile = null;
            ITextStream tsInFile = null;

            int bufferSize = (m_fMVS) ? 0 : Server.TransferBufferSize;

            try
            {
                outFile = new StreamWriter(m_FileStream, System.Text.Encoding.UTF8);
                tsInFile = m_Fileref.OpenTextStream(StreamOpenMode.StreamOpenForRead, bufferSize);
                // Sets default delimiter for READLINE method - Carriage Return Line Feed
                tsInFile.Separator = "\r\n";  

                // The total size is not known for a partial read, so progress is always reported
                // with a total of -1.
                long finalLength = -1, amountDone;
                amountDone = 0;
                string data;
                int numLines = 0;
                bool fInterrupt = false, fCancel=false, fDeleteOnCancel = true;

                while (!fInterrupt && !fCancel)
                {
                    data = tsInFile.Read(m_BufferSize);
                    if (data.Length == 0) { break; }
                    int EOLpos = data.IndexOf("\r\n", 0, System.StringComparison.OrdinalIgnoreCase);
                    // This counts CRLF pairs in the current chunk until nLines is reached. A pair
                    // split across two Reads is not counted.
                    while (EOLpos != -1 && ++numLines < nLines)
                    {
                        EOLpos = data.IndexOf("\r\n", EOLpos + 2, System.StringComparison.OrdinalIgnoreCase);
                    }
                    if (numLines < nLines)
                    {
                        outFile.Write(data.ToCharArray());
                    }
                    else
                    {
                        // When the limit falls inside this chunk, the output is cut just before
                        // the CRLF that ends line nLines, so the last line has no terminator. For
                        // example, with nLines 2 and data "a\r\nb\r\nc", the output is "a\r\nb".
                        if (EOLpos != -1)
                        {
                            outFile.Write(data.ToCharArray(0, EOLpos));
                        }
                        else
                        {
                            outFile.Write(data.ToCharArray());
                        }
                        fInterrupt = true;
                    }

                    amountDone += data.Length;

                    FireTransferProgress(amountDone, finalLength, ref fCancel, ref fDeleteOnCancel);
                }
                
                if (fCancel)
                {
                    if (outFile != null)
                    {
                        outFile.Close();
                        outFile = null;
                    }
                    if (m_FileStream != null)
                    {
                        m_FileStream.Close();
                        m_FileStream = null;
                    }
                    if (fDeleteOnCancel) { DeleteLocalOutputFile(localPath); }
                }
            }
            catch (Exception e)
            {
                throw new SDSException(eErrorCode.GARRETRAOperation, e);
            }
            finally
            {
                if (tsInFile != null) { tsInFile.Close(); };
                if (m_AssignedName != null) { m_FS.DeassignFileref(m_AssignedName); };
                if (outFile != null) { outFile.Close(); }
                if (m_FileStream != null) { m_FileStream.Close(); }
            }
        }
    } 
}
