using System;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Provides data for the TransferProgressEventHandler event.
    /// </summary>
    public class TransferProgressEventArgs : EventArgs
    {
        /// <summary>
        /// Creates a new TransferProgressEventArgs object.
        /// </summary>
        public TransferProgressEventArgs()
        {
            // A total of -1 means unknown size, and files are deleted on cancel by default.
            TotalBytes = -1;
            DeleteFileOnCancel = true;
        }
        /// <summary>
        /// Creates a new TransferProgressEventArgs object.
        /// </summary>
        /// <param name="bytesSoFar">Number of bytes so far.</param>
        /// <param name="totalBytes">Total number of bytes.</param>
        /// <param name="data">User data.</param>
        /// <param name="cancelFlag">Cancel flag.</param>
        public TransferProgressEventArgs(long bytesSoFar, long totalBytes, object data, bool cancelFlag)
        {
            this.BytesSoFar = bytesSoFar;
            this.TotalBytes = totalBytes;
            this.Data = data;
            this.CancelFlag = cancelFlag;
            this.DeleteFileOnCancel = true;
        }
        /// <summary>
        /// Number of bytes that have been transferred so far.
        /// </summary>
        public long BytesSoFar { get; set; }
        /// <summary>
        /// Total number of bytes that need to be transferred.
        /// </summary>
        public long TotalBytes { get; set; }
        /// <summary>
        /// User data; no marshaling is APPLIED to this data. Changes to this data by the event handler
        /// will not propagate back to the main thread that is managed by the GARRETRAFileTransfer object.
        /// </summary>
        public object Data { get; set; }
        /// <summary>
        /// CancelFlag; if the event handler sets this property to true, the GARRETRAFileTransfer object
        /// will cancel/abort the deferred transfer as soon as the main thread resumes its
        /// transfer operation.
        /// </summary>
        public bool CancelFlag { get; set; }
        /// <summary>
        /// DeleteFileOnCancel; if the deferred transfer was canceled via a transfer progress event,
        /// the GARRETRAFileTransfer object will check the value of this property to determine if the outputfile should be removed.
        /// The default is true (file is deleted). 
        /// </summary>
        public bool DeleteFileOnCancel { get; set; }
      }
}
