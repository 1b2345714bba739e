/*
 * Wraps one server workspace for running code and reading its results. Submit empties the stored
 * log before sending code, FlushLog pulls the server's log lines in batches into three parallel
 * lists, and GetLog turns those lists into one string and empties them, so callers go Submit,
 * FlushLog, GetLog. Macro values are read with an OLE DB query against the same workspace, and
 * system options come through the option service. ODS open and close callbacks track pending
 * destinations and raise OutputComplete when none remain, while the Status setter arms or stops a
 * one-shot timer whose expiry lets the broker decide whether the workspace becomes Expired.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Security;
using System.Text;
using System.Threading;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    public partial class GARRETRAWorkspace : GARRETRA.EC.Utilities.IPoolable, IDisposable
    {
        #region Private Variables

        /// <summary>
        /// Static, so one write lock serialises Status changes across every workspace instance in
        /// the process.
        /// </summary>
        private static ReaderWriterLockSlim s_Lock = new ReaderWriterLockSlim();
        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger
            (MethodBase.GetCurrentMethod().DeclaringType);
        private string m_ParentWorkspaceID = null;
        private bool m_fDisposed = false;
        private string m_Name;
        private string m_ODSPath;
        private string m_WSID = null;
        private TimeSpan m_TimeOffset;
        private Server.eFileSystem m_FileSystem;
        private GARRETRAFileService m_FileService = null;
        private GARRETRAObjectManager.ObjectKeeper m_iObjectKeeper = null;
        private GARRETRA.IWorkspace m_iWS = null;
        private GARRETRA.LanguageService_1_1 m_LS = null;
        private GARRETRA.ODS_1_1 m_ODS = null;
        private System.Threading.Timer m_Timer = null;
        private TimerCallback m_TimerDelegate = null;

        private ePriority m_Priority = ePriority.Low;
        private string m_LineSeparator = null;
        private int m_Lifetime = c_DefaultLifetime;
        private eState m_Status = eState.Started;

        /// <summary>
        /// Default timer delay in milliseconds: 1000 * 60 * 5 = 300000, five minutes, used when
        /// Status becomes Saved unless Lifetime was changed.
        /// </summary>
        private const int c_DefaultLifetime = (1000 * 60 * 5);

        public event EventHandler<EventArgs> OutputComplete = null;
        public event EventHandler<EventArgs> Expired = null;

        /// <summary>
        /// Holds one entry per ODS file open not yet matched by a close; when a close empties it,
        /// the output counts as complete.
        /// </summary>
        private StringCollection m_ODSDestinations = null;
        private StringBuilder m_Log = null;
        /// <summary>
        /// m_LineTypes, m_LineCC and m_LogLines are parallel: entry i of each describes the same
        /// log line, and GetLog indexes all three by m_LineTypes.Count.
        /// </summary>
        private System.Collections.Generic.List<GARRETRA.LanguageServiceLineType> m_LineTypes = null;
        private System.Collections.Generic.List<GARRETRA.LanguageServiceCarriageControl> m_LineCC = null; 
        private System.Collections.Generic.List<string> m_LogLines = null;
        private static long s_Count = 0;
        #endregion

        #region Public Methods

        /// <summary>
        /// Drains and clears the previous log before submitting, so the log gathered afterwards
        /// holds only this submission's lines.
        /// </summary>
        public void Submit(string garretraCode)
        {
            Util.CheckThread();
            FlushLog();
            ClearLog();
            m_LS.ResetLogLineNumbers();
            m_LS.FlushLogPerStep = false;
            m_iWS.LanguageService.Submit(garretraCode);
            s_Logger.Info("Code submitted to server - use debug level to view");
            // The code text goes only to the Debug level, so Info logs record that a submission
            // happened without its contents.
            s_Logger.Debug("  " + garretraCode);
            m_LS.Reset();
        }

        public void Cancel()
        {
            Util.CheckThread();
            m_LS.Cancel();
        }

        // Get log lines and store them
        public bool FlushLog()
        {
            Util.CheckThread();

            // The return value is true when any stored line is an error line, including lines kept
            // from earlier flushes since the last clear, and false otherwise.
            Array CC;
            Array LineType;
            Array LogLines;

            // Each call returns at most 100 lines; the loop repeats until a call comes back empty,
            // so every queued line is drained however many there are.
            m_iWS.LanguageService.FlushLogLines(100, out CC, out LineType, out LogLines);
            while (LogLines.Length > 0)
            {
                m_LineTypes.AddRange(LineType as LanguageServiceLineType[]);
                m_LineCC.AddRange(CC as LanguageServiceCarriageControl[]);
                m_LogLines.AddRange(LogLines as string[]);
                m_iWS.LanguageService.FlushLogLines(100, out CC, out LineType, out LogLines);
            }

            // If the log contains errors then the results can't be used
            if (m_LineTypes.Contains(LanguageServiceLineType.LanguageServiceLineTypeError))
                return true;
            else
                return false;
        }

        // Clear all log lines
        public void ClearLog()
        {
            m_LineCC.Clear();
            m_LineTypes.Clear();
            m_LogLines.Clear();
            m_Log.Clear();
        }

        // Return log and clear it
        public string GetLog()
        {
            // Builds one entry per stored line: line-type char, carriage-control char, text with
            // CR and LF removed, then m_LineSeparator. For an error line with NewPage control and
            // text "ERROR: x\r\n" the entry is "e1ERROR: x" followed by the separator.
            try
            {
                for (int i = 0; i < m_LineTypes.Count; i++)
                {
                    m_Log.Append(GetLineTypeChar(m_LineTypes[i]));
                    m_Log.Append(GetCarriageControlChar(m_LineCC[i]));
                    m_Log.Append(RemoveLineBreaks(m_LogLines[i]));
                    m_Log.Append(m_LineSeparator);
                }
                return m_Log.ToString();
            }
            finally
            {
                // Clearing in the finally empties the lists and m_Log even if formatting throws,
                // and a second call without a new FlushLog returns an empty string.
                ClearLog();
            }
        }

        /// <summary>
        /// Return the list of file paths from a dir command 
        /// </summary>
        public System.Collections.Generic.List<string> GetFileList(string path)
        {
            Util.CheckThread();

            Array aMask = new bool[6] { true, false, true, false, false, false };
            Array aNames, aTypeNames, aTypes, aModTimes, aEngines;
            long[] plSizes;
            string sListedPath;

            GARRETRAFileService.ListFiles(IFileService, path, FileServiceListFilesMode.FileServiceListFilesModeUnsorted, ref aMask,
                out sListedPath, out aNames, out aTypeNames, out aTypes, out plSizes, out aModTimes, out aEngines);

            System.Collections.Generic.List<string> aFiles = new System.Collections.Generic.List<string>();
            // Only entries whose type category is File are kept, so subfolders are left out; names
            // come back in the unsorted order the service listed them.
            for (int i = 0; i < aTypes.Length; i++)
            {
                if ((FileServiceTypeCategory)aTypes.GetValue(i) == FileServiceTypeCategory.FileServiceTypeCategoryFile)
                    aFiles.Add(aNames.GetValue(i) as string);
            }
            return aFiles;
        }

        internal StringDictionary GetGARRETRAMacroValues(string[] macroVars)
        {
            return GetGARRETRAMacroValues(m_iWS, macroVars);
        }

        internal string GetGARRETRAMacroValue(string macroVar)
        {
            return GetGARRETRAMacroValue(m_iWS, macroVar);
        }

        internal string GetGARRETRASystemOption(string name)
        {
            return GetGARRETRASystemOption(m_iWS, name);
        }

        public void SetGARRETRANamingOptions(string varname, string memname)
        {
            // SERVER means keep the server's own setting: that option is left out of the statement
            // and its current value is read into SystemSettings instead. For varname V7 and
            // memname SERVER, the code submits "options validvarname=V7;" and stores the server's
            // VALIDMEMNAME; with both SERVER nothing is submitted.
            string options = String.Empty;
            if (varname != "SERVER" && memname != "SERVER") 
                options = string.Format("options validvarname={0} validmemname={1}; ", varname, memname);
            else if (varname != "SERVER") 
                options = string.Format("options validvarname={0};", varname);
            else if (memname != "SERVER") 
                options = string.Format("options validmemname={0};", memname);

            if (varname == "SERVER")
                SystemSettings.ValidVarNameOptionOnServer = GetGARRETRASystemOption("VALIDVARNAME");
            if (memname == "SERVER")
                SystemSettings.ValidMemNameOptionOnServer = GetGARRETRASystemOption("VALIDMEMNAME");

            // Submit clears any stored log, so calling this between a submission and GetLog
            // discards that submission's lines.
            if (options != String.Empty)
                Submit(options);
        }

        internal static StringDictionary GetGARRETRAMacroValues(GARRETRA.IWorkspace iWS, string[] macroVars)
        {
            Util.CheckThread();
            StringDictionary macroVarValues = new StringDictionary();

            System.Data.OleDb.OleDbConnection iomConn = new System.Data.OleDb.OleDbConnection(
                string.Format("Provider=garretra.iomprovider.1; GARRETRA Workspace ID={0}", iWS.UniqueIdentifier));
            try
            {
                iomConn.Open();
                System.Text.StringBuilder varInClause = new System.Text.StringBuilder();
                // Each name is quoted with embedded quotes doubled and null turned into an empty
                // string, separated by spaces; {"A", "O'B"} yields 'A' 'O''B'.
                for (int i = 0; i < macroVars.GetLength(0); i++)
                    varInClause.AppendFormat("{0}'{1}'", (i == 0 ? "" : " "), (macroVars[i] ?? string.Empty).Replace("'", "''"));

                string command = String.Format(System.Globalization.CultureInfo.InvariantCulture,
                    "select name, value from sashelp.vmacro where name in ({0})",
                    varInClause.ToString());
                var oleCmd = new System.Data.OleDb.OleDbCommand(command, iomConn);
                // CloseConnection closes the connection along with the reader; the Close in the
                // outer finally also covers failures before the reader exists.
                var dr = oleCmd.ExecuteReader(System.Data.CommandBehavior.CloseConnection); // close conn when reader is closed
                try
                {
                    while (dr.Read())
                    {
                        // StringDictionary stores keys in lowercase, so lookups match regardless
                        // of the case the server returns names in; a repeated name keeps the last
                        // value read.
                        macroVarValues[dr["name"].ToString()] = dr["value"].ToString();
                    }
                }
                finally
                {
                    dr.Close();
                }
            }
            catch (Exception ex)
            {
                // It is ok to fail. Logging the issue, so we can troubleshoot
                s_Logger.Warn("GetGARRETRAMacroValue() - Cannot get macro value", ex);
            }
            finally
            {
                iomConn.Close();
            }
            // On any failure the dictionary holds only the rows read before it, possibly none, and
            // no exception reaches the caller.
            return macroVarValues;
        }

        internal static string GetGARRETRAMacroValue(GARRETRA.IWorkspace iWS, string macroVar)
        {
            StringDictionary macroValues = GetGARRETRAMacroValues(iWS, new string[] {macroVar});
            // StringDictionary returns null for a missing key, so an unset macro or a failed query
            // gives null.
            return macroValues[macroVar];
        }

        public static string GetGARRETRASystemOption(GARRETRA.IWorkspace iWS, string name)
        {
            GARRETRA.EC.Utilities.Util.CheckThread();
            GARRETRA.IOptionService os = iWS.Utilities.OptionService;

            Array opts = Array.CreateInstance(typeof(string), 1);
            opts.SetValue(name, 0);
            Array types, portables, startupOnly, settingvals, errorIndices, errorCodes, errorMessages;

            os.GetOptions(ref opts, out types, out portables, out startupOnly,
                out settingvals, out errorIndices, out errorCodes, out errorMessages);
            // Only exactly one returned value counts as found; any other length yields null.
            if (settingvals.GetLength(0) == 1)  // Setting's found
            {
                return (string)settingvals.GetValue(0);
            }
            else
                return null;
        }

        #endregion
        #region Public Properties

        public string ParentWorkspaceID
        {
            get { return m_ParentWorkspaceID; }
            internal set { m_ParentWorkspaceID = value; }
        }

        public string Name
        {
            get { return m_Name; }
        }

        public string ODSPath
        {
            get { return m_ODSPath; }
        }

        public GARRETRA.DataService DataService
        {
            get { return m_iWS.DataService; }
        }

        public GARRETRAFileService FileService
        {
            get
            {
                // Created on first use from the current file system and time offset; later changes
                // to those fields do not reach a service already created.
                if (m_FileService == null)
                    m_FileService = new GARRETRAFileService(IFileService, m_FileSystem, m_TimeOffset);

                return m_FileService;
            }
        }
        
        public GARRETRA.IWorkspace Workspace
        {
            get { return m_iWS; }
        }

        /// <summary>
        /// Sets / Gets the priority of the server 
        /// </summary>
        public ePriority Priority
        {
            get { return m_Priority; }
            set { m_Priority = value; }
        }

        // Keeping sa thread safe property. This is thread safer than using the event alone.
        public eState Status
        {
            get { return m_Status; }
            // Setting Status takes the shared write lock; Saved starts a one-shot timer for
            // Lifetime milliseconds (period Infinite, so it fires once), Reserved and Destroyed
            // stop it, and any other state leaves a running timer as it is. The getter reads
            // without the lock.
            set { s_Lock.EnterWriteLock(); m_Status = value; 
                switch (m_Status)
                {
                    case eState.Saved:
                        m_Timer.Change(m_Lifetime, Timeout.Infinite);
                        break;
                    case eState.Reserved:
                    case eState.Destroyed:
                        m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                        break;
                    default:
                        break;
                }
                s_Lock.ExitWriteLock(); 
            }
        }

        public int Lifetime
        {
            get { return m_Lifetime; }
            // A new value takes effect the next time Status is set to Saved; a timer already
            // running keeps its old delay.
            set { m_Lifetime = value; }
        }

        public string ID
        {
            get { return m_WSID; }
            set { m_WSID = value; } // Keep ID for use outside of GARRETRAWorkSpace
        }

        #endregion

        #region Private Methods

        public void Dispose()
        {
            Dispose(true);
            System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Calls the Workspace close method so that IFileService.Close() method will not generate
        /// SDSFileServiceException. If the workspace has been removed from the object
        /// keeper, calling the ObjectKeeper.RemoveObject would crash the SDS server.
        /// Check core dump file for eGARRETRA/eSPDM/Bin for critical-section related error.
        /// </summary>
        /// <param name="ws"></param>
        private void SafeWorkspaceClose(GARRETRA.IWorkspace ws)
        {
            // A null workspace is a no-op; any exception from Close is logged at Info and
            // swallowed so the caller's cleanup continues.
            if (ws == null)
                return;
            try
            {
                s_Logger.Info("Calling IWorkspace.Close");
                ws.Close();
                s_Logger.Info("IWorkspace.Close completed");
            }
            catch (Exception ex)
            {
                s_Logger.Info("Exception while calling IWorkspace.Close", ex);
            }
        }

        /// <summary>
        /// (Defect 395119 workaround)
        /// Because GARRETRA may have closed the workspace on write lock exception, 
        /// our ObjectKeeper.RemoveObject call may cause the SDS server to crash.
        /// This code attempt to prevent SDS server crash until GARRETRA scary timeout 
        /// can address the issue.
        /// </summary>
        /// <param name="o"></param>
        [HandleProcessCorruptedStateExceptions]
        private void SafeObjectKeeperRemoveObject(Object o)
        {
            // With HandleProcessCorruptedStateExceptions the catch below can also receive
            // corrupted-state exceptions such as access violations, which the .NET Framework
            // otherwise does not deliver to catch blocks; they are logged and swallowed.
            try
            {
                s_Logger.Info("Calling ObjectKeeper.RemoveObject");
                m_iObjectKeeper.RemoveObject(o);
                s_Logger.Info("ObjectKeeper.RemoveObject completed");
            }
            catch (Exception ex)
            {
                s_Logger.Info("Exception while calling ObjectKeeper.RemoveObject", ex);
            }
        }

        private static char GetLineTypeChar(LanguageServiceLineType val)
        {
            char result = ' ';

            switch (val)
            {
                case LanguageServiceLineType.LanguageServiceLineTypeByline:
                    result = 'b';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeError:
                    result = 'e';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeFootnote:
                    result = 'f';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeHilighted:
                    result = 'h';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeMessage:
                    result = 'm';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeNormal:
                    result = 'd';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeNote:
                    result = 'n';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeSource:
                    result = 's';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeTitle:
                    result = 't';
                    break;
                case LanguageServiceLineType.LanguageServiceLineTypeWarning:
                    result = 'w';
                    break;
            }

            return result;
        }

        private static char GetCarriageControlChar(LanguageServiceCarriageControl val)
        {
            // Only the four listed controls get a character; any other value maps to a space.
            char result = ' ';

            switch (val)
            {
                case LanguageServiceCarriageControl.LanguageServiceCarriageControlNewPage:
                    result = '1';
                    break;
                case LanguageServiceCarriageControl.LanguageServiceCarriageControlOverPrint:
                    result = '+';
                    break;
                case LanguageServiceCarriageControl.LanguageServiceCarriageControlSkipLine:
                    result = '0';
                    break;
                case LanguageServiceCarriageControl.LanguageServiceCarriageControlSkipTwoLines:
                    result = '-';
                    break;
            }

            return result;
        }

        private static string RemoveLineBreaks(string line)
        {
            // Breaks are removed so each stored line takes exactly one line in GetLog's output,
            // where m_LineSeparator alone ends it.
            line = line.Replace("\r", "");
            line = line.Replace("\n", "");
            return line;
        }
        #endregion

        private void OnODSFileOpen(string dest, string destSubType, short streamType, string path)
        {
            GARRETRA.EC.Utilities.Util.CheckThread();
            // Each open adds an entry even if the destination is already listed, so two opens of
            // one destination need two closes.
            m_ODSDestinations.Add(dest);
        }

        private void OnODSFileClose(string dest, string destSubType, short streamType, string path)
        {
            GARRETRA.EC.Utilities.Util.CheckThread();
            // A close for a destination never opened is ignored. Remove drops only the first
            // match, and only the close that empties the list records its path and raises
            // OutputComplete.
            if (m_ODSDestinations.Contains(dest))
            {
                m_ODSDestinations.Remove(dest);
                if (m_ODSDestinations.Count == 0)
                {
                    m_ODSPath = path;
                    if (OutputComplete != null)
                        OutputComplete(this, EventArgs.Empty);
                }
            }
        }

        /// <summary>
        /// If the Timer expires before timer.Change() was called then the work space is marked as expired which will then be handled
        /// by the ExpiryThread
        /// </summary>
        /// <param name="state"></param>
        private void OnTimer(Object state)
        {
            // Runs on a timer thread; status is set before the event is raised so handlers see the
            // expired state. The broker's WorkspaceTimeout decides first: only Abandon lets it expire.
            var ea = new WorkspaceTimeoutEventArgs() { Server = m_Server, Workspace = this, Timeout = m_Lifetime };
            // ea goes by ref so broker handlers can change Action before it is read below.
            m_Server.Broker.RaiseWorkspaceTimeout(this, ref ea);
            if (ea.Action != WorkspaceTimeoutEventArgs.eActions.Abandon) return;
            // Expired is not one of the states the Status setter acts on, so the timer, which has
            // already fired once, is not restarted.
            Status = eState.Expired;
            if (Expired != null) Expired(this, EventArgs.Empty);
        }
    }
}
