using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using log4net;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Metadata item whose content lives in the DAV store, addressed by its SBIP path.
    /// </summary>
    public class OMFile : OMBase
    {
        internal OMFile() : this("Document")
        {
        }

        /// <summary>
        /// Used for new objects not yet saved; there is no XML, so ID and parent start unset.
        /// </summary>
        internal OMFile(string publicType)
        {
            m_PublicType = publicType;
        }

        internal OMFile(string xmlStr, Base parent) : this(xmlStr, parent, "Document")
        {
        }

        internal OMFile(string xmlStr, Base parent, string publicType)
            : base(xmlStr, parent, Base.eNodeType.Leaf, publicType)
        {
            m_PublicType = publicType;
        }
        
        /// <summary>
        /// Retrieve content for this IMObject 
        /// into the specified file system location
        /// </summary>
        /// <param name="localFolderPath">folderName</param>
        public void GetContent(string localFolderPath)
        {
            // Content can only be fetched when a content service is configured.
            if (Broker.ContentServiceType == eContentService.None)
                throw new InvalidOperationException("DAV content services must be configured to retrieve project");
            
            // Must handle case where update is called on new object that has never been saved to DAV
            if (ID == null)
                throw new InvalidOperationException("GetContent call invalid on new project not yet saved to DAV");
            
            InitContentService();
            
            // Wrap DAV service exceptions
            try
            {
                // The local target is the folder path joined with a backslash and the item name,
                // e.g. "C:\tmp" and "a.egp" give "C:\tmp\a.egp".
                m_ContentService.DownloadItemToPath(SBIP, String.Format(CultureInfo.InvariantCulture, "{0}\\{1}", localFolderPath, Name));
            }
            catch (Exception ex)
            {
                s_Logger.Error("DAV service call failed", ex);
                throw new InvalidOperationException("DAV call to get content failed.", ex);
            }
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

            xtw.WriteStartElement("OMFile");
            xtw.WriteElementString("Name", Name);
            xtw.WriteElementString("Description", Description);
            xtw.WriteElementString("ID", ID);
            // Parent must be an OMFolder; any other parent type throws an invalid cast here.
            xtw.WriteElementString("ParentID", ((OMFolder)Parent).ID);
            ToXML(xtw);

            xtw.WriteEndElement();
            xtw.WriteEndDocument();

            return sw.ToString();
        }

        /// <summary>
        /// Returns the cached ID when known, else looks the name up in the parent folder's file
        /// list; null means no saved item has that name.
        /// </summary>
        internal virtual string NameToID(string name)
        {
            if (m_ID != null)
                return m_ID;

            OMFolder parent = m_Parent as OMFolder;

            // Requires a folder parent; a null or non-folder parent throws here.
            if (parent.OMFiles.Contains(name))
                return ((OMFile)parent.OMFiles[name]).ID;
            return null;
        }

        /// <summary>
        /// Update DAV content for this object
        /// </summary>
        public override void Update()
        {
            if (Broker.ContentServiceType == eContentService.None)
                throw new InvalidOperationException("DAV content services must be configured to save project");

            if (Name == null)
                throw new InvalidOperationException("Name must be specified before calling Update");
            
            // Must handle case where update is called on new object that has never been saved to DAV
            if (ID == null && String.IsNullOrEmpty(ContentPath))
                throw new InvalidOperationException("Content path must be specified before calling Update");

            if (Parent == null)
                throw new InvalidOperationException("Location must be specified before calling Update");

            bool isNewItem = false;
            // Looked up first so a name already saved in the folder updates that item instead of
            // creating a duplicate.
            m_ID = NameToID(Name);
 
            // If this is a new item
            if (m_OriginalName == null)
            {
                m_OriginalName = Name;
                isNewItem = true;
            }
            // Check for rename
            else if (m_OriginalName != Name)
            {
                // Must rename content first since metadata constructs the SBIP
                string newName = Name;
                // SBIP is built from Name, so Name is briefly set back to the old value to get the
                // old content path, then restored.
                Name = m_OriginalName;
                string oldsbip = SBIP;
                Name = newName;

                string newSBIPname = SBIP.Substring(SBIP.LastIndexOf('/') + 1);
                s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "Renaming DAV content: DAV path = {0}, new name = {1}",  oldsbip, newSBIPname));
                // Content is renamed before the metadata is saved, because saving metadata changes
                // the SBIP that locates the content.
                InitContentService();
                m_ContentService.RenameItem(oldsbip, Name);

                Broker.PutObject(GetType(), ToXML());
                
                m_OriginalName = Name;
                // A rename does not re-upload content; only the name changes.
                return;
            }
            
            // Try to save metadata for this object
            m_ID = Broker.PutObject(GetType(), ToXML());

            // Put the content
            try
            {
                InitContentService();
                m_ContentService.CreateOrUpdateItem(SBIP, ContentPath);
            }
            catch (Exception ex)
            {
                // If metadata was saved, but content was not, clean up and throw exception
                if (isNewItem)
                {
                    OMFolder parent = m_Parent as OMFolder;
                    // For a first save, refreshing the parent drops cached children so the
                    // half-saved item is reread from the store.
                    parent.Refresh();
                }
                s_Logger.Error("DAV service call failed", ex);
                SDSException e = new SDSException(eErrorCode.GARRETRAOperation, ex);
                e.Data["sbip"] = SBIP;
                e.Data["ContentPath"] = ContentPath;
                throw e;
            }
        }

        internal void DeleteContent()
        {
            InitContentService();
            m_ContentService.DeleteItem(SBIP);
        }

        /// <summary>
        /// Location of project - must be specified before Update called
        /// </summary>
        public OMFolder Location
        {
            get { return m_Parent as OMFolder; }
            set 
            {
                // The location can be set once; changing it afterwards would leave the content at
                // the old path.
                if (m_Parent != null)
                    throw new InvalidOperationException("Project location cannot be altered");
                
                m_Parent = value;
            }
        }

        /// <summary>
        /// Local filesystem path that contains file to be copied - must be specified before Update called
        /// </summary>
        public string ContentPath { get; set; }

        // Log4net
        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }
}
