using System;
using System.Globalization;
using System.Reflection;
using System.IO;
using System.Xml;
using log4net;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Metadata folder whose child collections load lazily and are dropped and rebuilt on Refresh.
    /// </summary>
    public class OMFolder : OMBase
    {
        public enum eType { Normal, Personal, System, Shared };

        internal OMFolder(string xmlStr, Base parent) : base(xmlStr, parent, Base.eNodeType.Tree, "Folder")
        {
            string fieldName = null;
            try
            {
                foreach (XmlNode fieldNode in m_XML.LastChild.ChildNodes)
                {
                    fieldName = fieldNode.Name;

                    // Get properties specific to collection items
                    switch (fieldName)
                    {
                        case "Type":
                            if (fieldNode.FirstChild != null)
                                m_Type = (eType)Enum.Parse(typeof(eType), fieldNode.FirstChild.Value, true);
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // fieldName holds the last field reached, so the message names the field whose
                // parse failed.
                string msg = string.Format(CultureInfo.InvariantCulture, "Required metadata [{0}] missing from {1} [{2}]", fieldName, GetType().Name, m_Name);
                throw new SDSException(eErrorCode.MetadataMissing, msg, ex);
            }

            // Set XMLDoc to null so it gets nulled out in the global cache
            m_XML = null;
        }

        /// <summary>
        /// Creates a root folder and returns the name of the created folder
        /// </summary>
        /// <param name="name">Name of the folder to be created</param>
        /// <returns>The unique name of the created folder</returns>
        public string CreateRootFolder(string name)
        {
            // The name is made unique among the root folders, so the returned name may differ from
            // the one asked for.
            name = m_Broker.Root.OMFolders.GenerateUniqueName(name);
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.Formatting = Formatting.Indented;

            xtw.WriteStartDocument();

            xtw.WriteStartElement("OMFolder");
            xtw.WriteElementString("Name", name);
            // A null ParentID marks the folder as a root folder.
            xtw.WriteElementString("ParentID", null);
            xtw.WriteEndElement();
            xtw.WriteEndDocument();

            m_Broker.PutObject(typeof(OMFolder), sw.ToString());
            return name;
        }

        /// <summary>
        /// Creates a child folder of the current folder and returns the name of the created folder
        /// </summary>
        /// <param name="name">Name of the folder to be created</param>
        /// <returns>The unique name supplied by the OMI server</returns>
        public string CreateChildFolder(string name)
        {
            // The name is made unique among this folder's children; callers should use the
            // returned name.
            name = OMFolders.GenerateUniqueName(name);
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.Formatting = Formatting.Indented;

            xtw.WriteStartDocument();

            // Element name follows the runtime type, so subclasses serialize under their own tag.
            xtw.WriteStartElement(GetType().Name);
            xtw.WriteElementString("Name", name);
            xtw.WriteElementString("ParentID", m_ID);
            xtw.WriteEndElement();
            xtw.WriteEndDocument();

            m_Broker.PutObject(GetType(), sw.ToString());
            return name;
        }

        /// <summary>
        /// Serialize the contents of this object to an XML structure
        /// </summary>
        /// <returns>Serialized XML document.</returns>
        public override string ToXML()
        {
            StringWriter sw = new StringWriter(CultureInfo.InvariantCulture);
            XmlTextWriter xtw = new XmlTextWriter(sw);
            xtw.Formatting = Formatting.Indented;

            xtw.WriteStartDocument();

            xtw.WriteStartElement("OMFolder");
            xtw.WriteElementString("Name", m_Name);
            xtw.WriteElementString("Description", m_Description);
            xtw.WriteElementString("ID", m_ID);
            ToXML(xtw);

            xtw.WriteEndElement();
            xtw.WriteEndDocument();

            return sw.ToString();
        }

        /// <summary>
        /// Update this object to metadata store
        /// </summary>
        public override void Update()
        {
            if (Broker.ContentServiceType != eContentService.None)
            {
                InitContentService();

                // If name changes, rename content
                if (m_OriginalName != m_Name)
                {
                    // Cannot use SBIP or Path here since metadata name is changed
                    string newName = m_Name;
                    m_Name = m_OriginalName;
                    // Path is built from m_Name, so the old name is put back for a moment; the
                    // trailing slash marks a folder path.
                    string oldsbip = Path + '/';
                    m_Name = newName;
                    m_ContentService.RenameFolder(oldsbip, m_Name);
                    m_OriginalName = m_Name;
                }
            }

            // Metadata is always saved, with or without a content service.
            m_Broker.PutObject(GetType(), ToXML());
            base.Update();
        }

        /// <summary>
        /// Refresh this object from metadata store
        /// </summary>
        public override void Refresh()
        {
            // Clears the shared metadata cache so the rebuilt collections read fresh data from the
            // store.
            m_Broker.MetadataManager.ClearMetadata();
            m_Folders = null;
            m_OMDatasets = null;
            m_OMFiles = null;
            m_SPs = null;
            m_Reports = null;
            m_IMaps = null;
            m_EGProjects = null;
            m_Dashboards = null;
            m_Indicators = null;
            m_StMReports = null;
            m_BIReports = null;

            // Each getter sees a null field and builds a new collection, so every collection is
            // reloaded at once.
            m_Folders = OMFolders;
            m_OMDatasets = OMDatasets;
            m_OMFiles = OMFiles;
            m_SPs = StoredProcesses;
            m_Reports = Reports;
            m_IMaps = InformationMaps;
            m_EGProjects = EGProjects;
            m_Dashboards = Dashboards;
            m_Indicators = Indicators;
            m_StMReports = StMReports;
            m_BIReports = BIReports;
        }

        internal void DeleteContentFolder()
        {
            try
            {
                InitContentService();
                m_ContentService.DeleteFolder(String.Format(CultureInfo.InvariantCulture, "{0}/", Path));
            }
            catch
            {
                s_Logger.Error("Cannot delete DAV content folder");
            }
        }

        /// <summary>
        /// Child OpenMetadata Folders
        /// </summary>
        public Collection OMFolders
        {
            get
            {
                if (m_Folders == null)
                    m_Folders = new Collection("Folders", typeof(OMFolder), m_ID, this, Base.eNodeType.Tree, true, false);
                return m_Folders;
            }
        }

        /// <summary>
        /// Stored Processes in this folder.
        /// </summary>
        public Collection StoredProcesses
        {
            get
            {
                if (m_SPs == null)
                    m_SPs = new Collection("StoredProcesses", typeof(StoredProcess), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_SPs;
            }
        }

        /// <summary>
        /// Information Maps in this folder.
        /// </summary>
        public Collection InformationMaps
        {
            get
            {
                if (m_IMaps == null)
                    m_IMaps = new Collection("InformationMaps", typeof(InformationMap), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_IMaps;
            }
        }

        /// <summary>
        /// Reports in this folder.
        /// </summary>
        public Collection Reports
        {
            get
            {
                if (m_Reports == null)
                    m_Reports = new Collection("Reports", typeof(Report), m_ID, this, Base.eNodeType.Branch, true, false);
                
                // Loading the Reports list also loads the StMReports list; if that comes back
                // null, Reports comes back null as well.
                if (StMReports == null) //Load Starting Messages Reports
                    m_Reports = null;
                
                return m_Reports;
            }
        }

        /// <summary>
        /// Starting Messages Reports in this folder.
        /// </summary>
        public Collection StMReports
        {
            get
            {
                if (m_StMReports == null)
                    m_StMReports = new Collection("StMReports", typeof(StMReport), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_StMReports;
            }
        }

        /// <summary>
        /// Web Reports in this folder.
        /// </summary>
        public Collection BIReports
        {
            get
            {
                if (m_BIReports == null)
                    m_BIReports = new Collection("BIReports", typeof(BIReport), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_BIReports;
            }
        }

        /// <summary>
        /// EG Projects in this folder
        /// </summary>
        public Collection EGProjects
        {
            get
            {
                if (m_EGProjects == null)
                    m_EGProjects = new Collection("EGProjects", typeof(EGProject), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_EGProjects;
            }
        }

        /// <summary>
        /// Datasets in this folder
        /// </summary>
        public Collection OMDatasets
        {
            get
            {
                if (m_OMDatasets == null)
                    m_OMDatasets = new Collection("OMDatasets", typeof(OMDataset), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_OMDatasets;
            }
        }

        /// <summary>
        /// Files in this folder.  May not necessarily have a content component, but
        /// typically used for nonstandard OM artifacts, or referencing external documents.
        /// </summary>
        public Collection OMFiles
        {
            get
            {
                if (m_OMFiles == null)
                    m_OMFiles = new Collection("OMFiles", typeof(OMFile), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_OMFiles;
            }
        }

        /// <summary>
        /// Dashboards in this folder
        /// </summary>
        public Collection Dashboards
        {
            get
            {
                if (m_Dashboards == null)
                    m_Dashboards = new Collection("Dashboards", typeof(Dashboard), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_Dashboards;
            }
        }

        /// <summary>
        /// Indicators in this folder
        /// </summary>
        public Collection Indicators
        {
            get
            {
                if (m_Indicators == null)
                    m_Indicators = new Collection("Indicators", typeof(Indicator), m_ID, this, Base.eNodeType.Branch, true, false);
                return m_Indicators;
            }
        }

        public eType Type { get { return m_Type; } }

        private eType m_Type;
        private Collection m_Folders;
        private Collection m_SPs;
        private Collection m_IMaps, m_EGProjects, m_OMDatasets, m_OMFiles, m_Dashboards, m_Indicators, m_Reports, m_StMReports, m_BIReports;

        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
