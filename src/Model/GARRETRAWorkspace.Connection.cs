/*
 * Builds a GARRETRAWorkspace around a workspace interface and takes its down again. The
 * constructor copies identity and settings from the Server, hooks the ODS file events when the
 * language service offers them, and creates a timer that does not fire. Dispose runs once: it
 * marks the workspace Destroyed under the shared write lock, then undoes what the constructor set
 * up and closes the workspace.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;
using System.Threading;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// The half of GARRETRAWorkspace that opens and closes it.
    /// </summary>
    public partial class GARRETRAWorkspace
    {
        private Server m_Server;

        internal GARRETRAWorkspace(GARRETRA.IWorkspace iWS, ePriority priority, Server server)
        {
            m_iWS = iWS;
            m_Priority = priority;
            m_Server = server;
            m_WSID = iWS.UniqueIdentifier;
            // s_Count is static and incremented atomically across every server, so the third
            // workspace made in the process on a server named "Main" is "Main 3".
            m_Name = string.Format(CultureInfo.InvariantCulture, "{0} {1}", server.Name, Interlocked.Increment(ref s_Count));
            m_FileSystem = server.FileSystem;
            m_TimeOffset = server.TimeOffset;
            m_iObjectKeeper = server.Broker.ObjectKeeper;

            // Both casts use as, so either field is null when the language service lacks that
            // interface.
            m_LS = iWS.LanguageService as GARRETRA.LanguageService_1_1;
            m_ODS = iWS.LanguageService as GARRETRA.ODS_1_1;
            if (m_ODS != null)
            {
                m_ODS.FileOpen += OnODSFileOpen;
                m_ODS.FileClose += OnODSFileClose;
            }

            m_ODSDestinations = new StringCollection();
            m_Log = new StringBuilder();
            m_LineTypes = new List<GARRETRA.LanguageServiceLineType>();
            m_LineCC = new List<GARRETRA.LanguageServiceCarriageControl>();
            m_LogLines = new List<string>();
            m_LineSeparator = System.Environment.NewLine;

            // The expiry timer starts stopped; saving the workspace in the pool starts it.
            m_TimerDelegate = new TimerCallback(OnTimer);
            m_Timer = new Timer(m_TimerDelegate, null, Timeout.Infinite, Timeout.Infinite);
        }

        private GARRETRA.IFileService IFileService
        {
            get { return m_iWS.FileService; }
        }

        protected virtual void Dispose(bool disposing)
        {
            // The flag is set before any work, so a second Dispose returns at once.
            if (m_fDisposed)
                return;
            m_fDisposed = true;
            if (disposing)
            {
                // m_Status is written under the write lock of the shared s_Lock.
                s_Lock.EnterWriteLock();
                m_Status = eState.Destroyed;
                s_Lock.ExitWriteLock();
                // Disposing the timer stops further expiry callbacks before the workspace is
                // closed.
                m_Timer.Dispose();
                if (m_ODS != null)
                {
                    // These remove the handlers the constructor added, so the ODS no longer holds
                    // references to this workspace.
                    m_ODS.FileOpen -= OnODSFileOpen;
                    m_ODS.FileClose -= OnODSFileClose;
                }
                SafeObjectKeeperRemoveObject(m_iWS);
                SafeWorkspaceClose(m_iWS);
            }
        }
    }
}
