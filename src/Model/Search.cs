using System;
using System.IO;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Reflection;
using System.Threading;
using System.Globalization;

using log4net;

using GARRETRA;


namespace GARRETRA.EC.Directory.Model
{

    /// <summary>
    /// A class to search for metadata.   
    /// 
    /// <para>The search runs on a BackgroundWorker; results are reported through
    /// the SearchResultsReady event as they are found.
    /// </para>
    /// </summary>
    public class Search : IDisposable
    {
        // Private data members
        private Broker m_broker;
        private BackgroundWorker m_WorkerThread;
        private Regex m_targetPattern;
        private bool m_includeDescription;
        private bool m_includeSubFolders;
        private List<string> m_targetTypes;
        private List<OMFolder> m_searchLocations;
        private eDateMode m_dateMode;
        private eDateRange m_dateRange;
        private DateTime m_dateTo;
        private DateTime m_dateFrom;
        private bool m_slow;

        private string m_SharedFolder;
        private string m_SearchFilePath;

        private bool m_fDisposed;

        private const string c_SearchFile = "Search.xml";

        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        /// <summary>
        /// Gets a collection of search name and search xml.
        /// </summary>
        public Dictionary<string, string> SavedSearches
        {
            // A missing or malformed search file is logged and yields an empty dictionary; the
            // error is not thrown to the caller.
            get
            {
                Dictionary<string, string> searches = new Dictionary<string, string>();

                XmlDocument doc = new XmlDocument();
                doc.XmlResolver = null;

                try { doc.Load(m_SearchFilePath); }
                catch (IOException e)
                {
                    s_Logger.Error("IO Error reading file: " + m_SearchFilePath + "\r\n",e);
                }
                catch(XmlException e)
                {
                    s_Logger.Error("Xml error processing: " + m_SearchFilePath + "\r\n", e);
                }
 
                // doc.LastChild is used as the Searches root. Saved names are XML-encoded element
                // names, and entries without content are skipped.
                searches.Clear();
                if (doc.LastChild != null)
                {
                    foreach (XmlNode node in doc.LastChild.ChildNodes)
                    {
                        string key = XmlConvert.DecodeName(node.Name);
                        string value = String.Empty;

                        if (node.FirstChild != null)
                        {
                            value = node.FirstChild.Value;
                            // A duplicate decoded name would make Add throw ArgumentException.
                            searches.Add(key, value);
                        }
                    }
                }
                return searches;
            }
        }
        /// <summary>
        /// Defines on which datetime searching is based.
        /// </summary>
        public enum eDateMode
        {
            /// <summary>
            /// Object was created.
            /// </summary>
            Created,

            /// <summary>
            /// Object was last modified.
            /// </summary>
            LastModified
        }

        /// <summary>
        /// Defines the datetime range for searching.
        /// </summary>
        public enum eDateRange
        {
            /// <summary>
            /// All.
            /// </summary>
            All,

            /// <summary>
            /// One week ago.
            /// </summary>
            OneWeekAgo,

            /// <summary>
            /// Current week.
            /// </summary>
            CurrentWeek,

           /// <summary>
           /// Prior week.
           /// </summary>
           PriorWeek,

           /// <summary>
           /// Current month.
           /// </summary>
           CurrentMonth,

           /// <summary>
           /// Prior month.
           /// </summary>
           PriorMonth,

           /// <summary>
           /// One year ago.
           /// </summary>
           OneYearAgo,

           /// <summary>
           /// Current year.
           /// </summary>
           CurrentYear,

           /// <summary>
           /// Prior year.
           /// </summary>
           PriorYear,

           /// <summary>
           /// Specified from and to.
           /// </summary>
           Specify
        }

        /// <summary>
        /// Limits the search to specific object types.
        /// </summary>
        public enum eTargetType
        {
            /// <summary>
            /// No limit.
            /// </summary>
            AllTypes,

            /// <summary>
            /// OMFolder only.
            /// </summary>
            Folder,

            /// <summary>
            /// Dataset only.
            /// </summary>
            Table,

            /// <summary>
            /// Choose types.
            /// </summary>
            ChooseTypes,

            /// <summary>
            /// User types.
            /// </summary>
            UserTypeSet 
        }

        /// <summary>
        /// Occurs when there is a search result.
        /// </summary>
        public event EventHandler<SearchResultsReadyEventArgs> SearchResultsReady;

        /// <summary>
        /// Constructs a search object to search for metadata in different bindings. 
        /// User can specify searching criteria in xml passed to StartSearch.
        /// </summary>
        /// <param name="broker">Broker object used for the search.</param>
        public Search(Broker broker)
        {
            // SetupPaths runs last and reads the shared data folder of the current application,
            // which must already be available.
            if (broker == null)
                throw new ArgumentNullException("broker");

            m_broker = broker;

            m_WorkerThread = new BackgroundWorker();
            m_WorkerThread.DoWork += new DoWorkEventHandler(m_WorkerThread_DoWork);
            m_WorkerThread.ProgressChanged += new ProgressChangedEventHandler(m_WorkerThread_ProgressChanged);
            m_WorkerThread.RunWorkerCompleted +=
                            new RunWorkerCompletedEventHandler(m_WorkerThread_RunWorkerCompleted);

            m_WorkerThread.WorkerReportsProgress = true;
            m_WorkerThread.WorkerSupportsCancellation = true;


            SetupPaths();
        }

        /// <summary>
        /// Destructor.
        /// </summary>
        ~Search()
        {
            // The finalizer only marks the object disposed; it never touches the managed worker.
            Dispose(false);
        }

        /// <summary>
        /// Disposes the Search object.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (!m_fDisposed)
            {
                m_fDisposed = true;
                if (disposing && m_WorkerThread != null)
                {
                    m_WorkerThread.Dispose();
                }
            }
        }

        /// <summary>
        /// After users specifies searching criteria and perform actions according search results,
        /// users call this method to start searching.
        /// </summary>
        /// <param name="xml">Xml file which specifies search criteria.</param>
        /// <param name="refreshCollections">True if users want the search to be based on the most recent collections.</param>
        public void StartSearch(string xml, bool refreshCollections)
        {
            // A search still running keeps its criteria: the new one is refused before any is read.
            if (m_WorkerThread.IsBusy)
                throw new InvalidOperationException("A search is already running.");

            // Refreshing the root before ParseXml makes location lookups use current folders.
            if (refreshCollections)
                m_broker.Root.Refresh();

            ParseXml(xml);
            m_WorkerThread.RunWorkerAsync();
        }

        /// <summary>
        /// Cancels a search in BackgroundWorker thread.
        /// </summary>
        public void Cancel()
        {
            if (m_WorkerThread.IsBusy)
                m_WorkerThread.CancelAsync();
        }

        /// <summary>
        /// Saves searches in xml format at a written location.
        /// </summary>
        /// <param name="searches">Searches hashtable with Key as Name and Value as Xml.</param>
        public void SaveSearches(Dictionary<String, String> searches)
        {
            // Names are XML-encoded because any string can be a key but element names have strict
            // rules. This overwrites the whole file.
            XDocument xmlDoc = new XDocument(new XDeclaration("1.0", "utf-8", "yes"),
                new XElement("Searches",
                    from k in searches.Keys select new XElement(XmlConvert.EncodeName(k), searches[k])
                )
            );

            xmlDoc.Save(m_SearchFilePath);
        }

        #region Event Handling and Thread Methods
        private void m_WorkerThread_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            // Completion always sends an empty result list with searchComplete true, including
            // after a cancel or an error; an error that stopped the search goes with it.
            OnResultsReady(sender, new SearchResultsReadyEventArgs(
                new ReadOnlyCollection<Base>(new List<Base>()), true) { Error = e.Error });
        }

        private void m_WorkerThread_ProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // ProgressChanged passes each batch as a List<Base> in UserState, wrapped read-only
            // for subscribers.
            ReadOnlyCollection<Base> results =
                new ReadOnlyCollection<Base>(e.UserState as List<Base>);
            OnResultsReady(this, new SearchResultsReadyEventArgs(results, false));
        }

        private void m_WorkerThread_DoWork(object sender, DoWorkEventArgs e)
        {
            // Searching in OMFolder collection
            foreach (OMFolder folder in m_searchLocations)
                SearchOMFolder(folder);
        }

        #endregion

        #region Privater Methods
        /// <summary>
        /// Searches any OMFolder collection.
        /// </summary>
        /// <param name="folder"></param>
        private void SearchOMFolder(OMFolder folder)
        {
            // Cancellation is checked at every folder, between types, and per object, so a stop
            // takes effect quickly.
            if (m_WorkerThread.CancellationPending) return;
            // This folder type name is in the GARRETRA.EG namespace, unlike the GARRETRA.EC names in the
            // switch below, so a type entry must match this exact string to report folders.
            if (m_targetTypes.Contains("GARRETRA.EG.SDS.Model.OMFolder"))
            {
                if (MatchesSearch(folder))
                {
                    List<Base> foundObjects = new List<Base>();
                    foundObjects.Add(folder);
                    m_WorkerThread.ReportProgress(0, foundObjects);
                }
            }

            foreach (string targetType in m_targetTypes)
            {
                if (m_WorkerThread.CancellationPending) break;
                switch (targetType)
                {
                    case "GARRETRA.EC.Directory.Model.StoredProcess": SearchCollection(folder.StoredProcesses); break;
                    case "GARRETRA.EC.Directory.Model.InformationMap": SearchCollection(folder.InformationMaps); break;
                    case "GARRETRA.EC.Directory.Model.EGProject": SearchCollection(folder.EGProjects); break;
                    case "GARRETRA.EC.Directory.Model.Table": SearchCollection(folder.OMDatasets); break;
                    case "GARRETRA.EC.Directory.Model.Dashboard": SearchCollection(folder.Dashboards); break;
                    case "GARRETRA.EC.Directory.Model.Indicator": SearchCollection(folder.Indicators); break;
                }
            }

            // The "Slow:" prefix adds a 150 ms delay per folder.
            if (m_slow) Thread.Sleep(150);

            if (m_includeSubFolders)
            {
                foreach (OMFolder subFolder in folder.OMFolders)
                    SearchOMFolder(subFolder);
            }
        }

        private void SearchCollection(Collection collection)
        {
            List<Base> foundObjects = new List<Base>(100);
            foreach (Base obj in collection)
            {
                if (MatchesSearch(obj))
                    foundObjects.Add(obj);

                if (m_WorkerThread.CancellationPending)
                    break;
            }

            if(foundObjects.Count > 0)
                m_WorkerThread.ReportProgress(0, foundObjects);
        }

        private void OnResultsReady(object sender, SearchResultsReadyEventArgs e)
        {
            if(SearchResultsReady != null)
                SearchResultsReady(sender,e);
        }

        private void ParseXml(string xml)
        {
            XmlDocument doc = new XmlDocument();
            doc.XmlResolver = null;
            doc.LoadXml(xml);
            XmlElement xmlSearch = doc.DocumentElement;

            string searchName = "*";

            // Search name.
            if (xmlSearch.HasAttribute("SearchName"))
                searchName = xmlSearch.GetAttribute("SearchName").Trim();
            
            // An empty or blank name means match everything.
            if (String.IsNullOrEmpty(searchName))
                searchName = "*";

            if (searchName.StartsWith("Slow:", StringComparison.Ordinal))
            {
                searchName = searchName.Substring("Slow:".Length);
                m_slow = true;
            }
            else
            {
                m_slow = false;
            }

            // An unquoted name is wrapped in * to become a contains-match: "abc" becomes "*abc*".
            // A quoted name is matched exactly, after its quotes are stripped.
            if (!searchName.StartsWith("\"", StringComparison.CurrentCulture) &&
               !searchName.StartsWith("'", StringComparison.CurrentCulture))
            {
                if (!searchName.StartsWith("*", StringComparison.CurrentCulture))
                    searchName = "*" + searchName;

                if (!searchName.EndsWith("*", StringComparison.CurrentCulture))
                    searchName += "*";
            }
            else
            {
                searchName = searchName.Trim(new char[] { '\"', '\'' });
            }

            // Semicolons separate alternatives that are combined with | into one anchored regex.
            // For example, "a*;b?" becomes "^a.*$|^b.$".
            string[] items = searchName.Split(';');
            StringBuilder builder = new StringBuilder();
            for (int index = 0; index < items.Length; index++)
            {
                // Allow * to match any number of characters and ? a single character.
                string item = items[index].Trim();
                if (item.Equals("*.*", StringComparison.CurrentCulture))
                    item = ".*";
                else
                    item = Regex.Escape(item).Replace("\\*", ".*").Replace("\\?", ".");

                if (index > 0)
                    builder.AppendFormat("|^{0}$", item);
                else
                    builder.AppendFormat("^{0}$", item);
            }
            // IgnorePatternWhitespace makes literal spaces in names ignored unless escaped.
            // Regex.Escape escapes spaces, so escaped names still match them.
            m_targetPattern = new Regex(builder.ToString(), 
                                        RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.IgnorePatternWhitespace);
            
            // Include description or not.
            if (xmlSearch.HasAttribute("IncludeDescription"))
                m_includeDescription = xmlSearch.GetAttribute("IncludeDescription") ==
                                        bool.TrueString;
            else
                m_includeDescription = false;

            // Include subfolders or not
            if (xmlSearch.HasAttribute("IncludeSubfolders"))
                m_includeSubFolders = xmlSearch.GetAttribute("IncludeSubfolders") ==
                                        bool.TrueString;
            else
                m_includeSubFolders = true;

            // Where to search in 
            m_searchLocations = new List<OMFolder>();
            string location = "/";
            if (xmlSearch.HasAttribute("Locations"))
                location = xmlSearch.GetAttribute("Locations");
            string[] folders = location.Split(';');

            for (int index = 0; index < folders.GetLength(0); index++)
            {
                // A "/" entry replaces all earlier locations with every non-system top-level
                // folder. Locations listed after it are still appended.
                if (folders[index] == "/")
                {
                    m_searchLocations.Clear();
                    foreach (OMFolder folder in m_broker.Root.OMFolders)
                    {
                        if (folder.Type != OMFolder.eType.System)
                            m_searchLocations.Add(folder);
                    }
                }
                else
                {
                    // A path that names no folder under the root adds no location.
                    OMFolder folder = GetOMFolderByPath(m_broker.Root.OMFolders, folders[index]);
                    if (folder != null)
                        m_searchLocations.Add(folder);
                }
            }

            // The type(s) of objects being searched for.
            m_targetTypes = new List<string>();
            foreach (XmlNode node in xmlSearch.ChildNodes)
            {
                string nodeName = node.Name;
                if (nodeName == "Types")
                {
                    XmlNodeList types = node.ChildNodes;
                    foreach (XmlNode objType in types)
                    {
                        // Each type element must have a text child, or FirstChild is null and the
                        // parse fails.
                        m_targetTypes.Add(objType.FirstChild.Value);
                    }
                }
            }

            // Date mode.
            if (xmlSearch.HasAttribute("DateMode"))
                m_dateMode = (eDateMode)Enum.Parse(typeof(eDateMode),
                                                   xmlSearch.GetAttribute("DateMode"));
            else
                m_dateMode = eDateMode.Created;

            // Date range.
            if (xmlSearch.HasAttribute("DateRange") && 
                !String.IsNullOrEmpty(xmlSearch.GetAttribute("DateRange")))
                m_dateRange =(eDateRange)Enum.Parse(typeof(eDateRange),
                                                    xmlSearch.GetAttribute("DateRange"));
            else
                m_dateRange = eDateRange.All;

            // Date from and to.
            if (xmlSearch.HasAttribute("DateFrom"))
                m_dateFrom = DateTime.FromBinary(long.Parse(xmlSearch.GetAttribute("DateFrom"))).Date;
            else
                m_dateFrom = DateTime.MinValue;

            if (xmlSearch.HasAttribute("DateTo"))
                m_dateTo = DateTime.FromBinary(long.Parse(xmlSearch.GetAttribute("DateTo"))).Date;
            else
                m_dateTo = DateTime.MaxValue;

            // The inclusive end becomes 23:59:59 of the DateTo day. For example, 2-Mar 00:00
            // becomes 2-Mar 23:59:59.
            if (m_dateTo != DateTime.MaxValue)
                m_dateTo = m_dateTo.Add(new TimeSpan(1, 0, 0, 0)).Subtract(new TimeSpan(0, 0, 1));
        }


        private bool MatchesSearch(Base sdsObject)
        {
            // The name or the description can match, but the date rule must also hold. Objects
            // that are not OMBase skip the date check.
            // Name
            bool result = m_targetPattern.IsMatch(sdsObject.DisplayName);
            
            // Description
            if (m_includeDescription && sdsObject.Description != null)
                result = result || m_targetPattern.IsMatch(sdsObject.Description);
            
            // Date
            if (m_dateRange != eDateRange.All)
            {
                OMBase omObject = sdsObject as OMBase;
                if (omObject != null)
                {
                    if (m_dateMode == eDateMode.Created)
                        result = result && omObject.Created <= m_dateTo && omObject.Created >= m_dateFrom;
                    else
                        result = result && omObject.LastModified <= m_dateTo && omObject.LastModified >= m_dateFrom;
                }
            }

            return result;
        }

        private static OMFolder GetOMFolderByPath(Collection root, string path)
        {
            OMFolder folder = null;

            // Path segments that are not found are skipped rather than failing, so the deepest
            // segment that is found is returned.
            string[] folders = path.Split('/');
            Collection searchCol = root;
            for (int index = 0; index < folders.GetLength(0); index++)
            {
                if (searchCol.Contains(folders[index]))
                {
                    folder = (OMFolder)searchCol[folders[index]];
                    searchCol = folder.OMFolders;
                }
            }

            return folder;
        }

        /// <summary>
        /// Builds the path to the shared settings folder where the saved searches are stored.
        /// </summary>
        private void SetupPaths()
        {
            m_SharedFolder = GARRETRA.EC.Environment.CurrentApplication.SharedDataFolder;
            m_SearchFilePath = Path.Combine(m_SharedFolder, c_SearchFile);
        }
        #endregion
    }

    /// <summary>
    /// A class containing a list of search results
    /// </summary>
    public class SearchResultsReadyEventArgs : EventArgs
    {
        /// <summary>
        /// Constructs a new SearchResultsReadyEventArgs
        /// </summary>
        public SearchResultsReadyEventArgs() { }

        /// <summary>
        /// Constructs a new SearchResultsReadyEventArgs
        /// </summary>
        /// <param name="results">The list of search results.</param>
        /// <param name="searchComplete">true if the search has finished.
        /// false if more results may be coming later.</param>
        public SearchResultsReadyEventArgs(ReadOnlyCollection<Base> results, bool searchComplete)
        {
            Results = results;
            SearchComplete = searchComplete;
        }

        /// <summary>
        /// A list of objects found by the search.
        /// </summary>
        /// <remarks>The collection is read-only.</remarks>
        public ReadOnlyCollection<Base> Results { get; private set; }

        /// <summary>
        /// Indicates whether or not the search has completed.
        /// The use may specify that a search should continue in the
        /// background, so more search results may occur later.
        /// </summary>
        /// <remarks>If you see this flag as true, no more results will
        /// come once that particular call to the event handler has finished.</remarks>
        public bool SearchComplete { get; private set; }

        /// <summary>
        /// The error that stopped the search, or null when it ran to its end or was cancelled.
        /// </summary>
        public Exception Error { get; internal set; }
    }
}
