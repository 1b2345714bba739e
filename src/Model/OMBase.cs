using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Xml;
using System.Globalization;
using System.IO;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Objects based on this Metadata Object class
    /// contain a publicType and read only properties.
    /// Its the base class for OMElement, OMStoredProcedure,
    /// and OMContent (OMFolder, OMFile).
    /// </summary>
    public class OMBase : Base, IDisposable
    {
        #region Member Variables

        /// <summary>
        /// Dates left unset, or unparseable, read as 1970-01-01 (via ParseMetadataDateString) or
        /// DateTime.MinValue if the element is absent.
        /// </summary>
        private DateTime m_Created;
        private DateTime m_Modified;
        /// <summary>
        /// Filled only when the AccessList property is read. ToXML writes nothing until then.
        /// </summary>
        private Collection<Identity> m_AccessList;
        private string m_RootPath;
        private string m_GUID;
        private double m_Version;
        private bool m_fDisposed;
        /// <summary>
        /// Initialised so the Keywords and ResponsibleParties properties never return null, even
        /// with no matching elements.
        /// </summary>
        private List<string> m_Keywords = new List<string>();
        private List<ResponsibleParty> m_ResponsibleParties = new List<ResponsibleParty>();

        /// <summary>
        /// The public type of the metadata object, used in its SBIP path.
        /// </summary>
        internal string m_PublicType;

        /// <summary>
        /// Content WIP or DAV
        /// </summary>
        internal IContentService m_ContentService;

        /// <summary>
        /// GARRETRA directory marker, at a minimum, this level
        /// starts with a forward slash (/).
        /// </summary>
        protected const char c_GARRETRAPathDelimiter = '/';

        #endregion

        #region enums

        /// <summary>
        /// Enumerated month values
        /// </summary>
        protected enum eMonth
        {
            /// <summary>
            /// Month name descriptors and the month sequence value
            /// (i.e. March = 3). Used when converting from metadata date
            /// to local .NET date.
            /// </summary>
            Jan = 1,
            /// <summary>
            /// The member names must match the three-letter month text in metadata dates, since
            /// parsing uses Enum.Parse on it.
            /// </summary>
            Feb = 2,
            Mar = 3,
            Apr = 4,
            May = 5,
            Jun = 6,
            Jul = 7,
            Aug = 8,
            Sep = 9,
            Oct = 10,
            Nov = 11,
            Dec = 12
        }

        #endregion

        #region Constructors / Destructor

        /// <summary>
        /// Empty constructor
        /// </summary>
        protected OMBase()
        {

        }

        /// <summary>
        /// Constructs a generic Class based on XML created during
        /// the search process.
        /// </summary>
        /// <param name="xml">XML containing the Object class</param>
        /// <param name="parent">Parent object</param>
        /// <param name="publicType">Object type set by subclass.</param>
        /// <param name="nodeType"></param>
        protected OMBase(string xml, Base parent, eNodeType nodeType, string publicType)
            : base(xml, parent, nodeType)
        {
            // Set before parsing so SBIP is correct even if the caller catches a parse error
            // later.
            m_PublicType = publicType;

            try
            {
                XmlNodeList nodeList = m_XML.LastChild.ChildNodes;

                foreach (XmlNode node in nodeList)
                {
                    string nodeName = node.Name;
                    switch (nodeName)
                    {
                        case "RootPath":
                            // RootPath, CreateDate, ModifyDate and GUID have no null guard. An
                            // empty element throws and is wrapped as XMLParse.
                            m_RootPath = node.FirstChild.Value;
                            break;

                        case "CreateDate":
                            m_Created = ParseMetadataDateString(node.FirstChild.Value);
                            break;

                        case "ModifyDate":
                            m_Modified = ParseMetadataDateString(node.FirstChild.Value);
                            break;

                        case "Version":
                            if (node.FirstChild != null)
                                m_Version = Double.Parse(node.FirstChild.Value, CultureInfo.InvariantCulture);
                            break;

                        case "ResponsibleParties":
                            foreach (XmlNode childNode in node.ChildNodes)
                            {
                                // Each party must carry Name, DisplayName and Role attributes, or
                                // a missing one throws and is reported as a parse error.
                                m_ResponsibleParties.Add(new ResponsibleParty(
                                    childNode.Attributes["Name"].Value,
                                    childNode.Attributes["DisplayName"].Value,
                                    childNode.Attributes["Role"].Value));
                            }
                            break;

                        case "Keywords":
                            if (node.FirstChild == null)
                                break;

                            // Clear any previously-collected keywords so we don't create duplicates
                            m_Keywords.Clear();
                            // Each keyword child must have text. An empty keyword element throws.
                            foreach (XmlNode keyword in node.ChildNodes)
                            {
                                m_Keywords.Add(keyword.FirstChild.Value);
                            }
                            break;

                        case "GUID":
                            m_GUID = node.FirstChild.Value;
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // The raw XML is attached to the exception for diagnosis.
                SDSException x = new SDSException(eErrorCode.XMLParse, e);
                x.Data["xml"] = xml;
                throw x;
            }
        }
        #endregion

        #region Methods
        /// <summary>
        /// Create XML from properties unique to these metadata objects
        /// </summary>
        /// <param name="xml"></param>
        protected void ToXML(XmlWriter xml)
        {
            //
            // Access List (i.e. Identities with Read and Write Access)
            //
            if (m_AccessList != null && m_AccessList.Count > 0)
            {
                xml.WriteStartElement("AccessList");

                foreach (Identity id in m_AccessList)
                {
                    xml.WriteStartElement(id.GetType().Name);
                    xml.WriteAttributeString("Name", id.Name);
                    xml.WriteAttributeString("ID", id.ID);

                    // Create R for Read, W for Write, or RW for both
                    string access = null;
                    // Access is null when neither flag is set, so the attribute value is empty.
                    if (id.ReadAccess == true)
                        access += "R";
                    if (id.WriteAccess == true)
                        access += "W";
                    xml.WriteAttributeString("Access", access);

                    xml.WriteEndElement();
                }
                xml.WriteEndElement();
            }
        }

        /// <summary>
        /// Created at most once per object. Later calls keep the first service even if the broker's
        /// service type changes.
        /// </summary>
        protected void InitContentService()
        {
			if (m_ContentService != null)
				return;

            switch (Broker.ContentServiceType)
            {
                case Directory.eContentService.WIP:
                    m_ContentService = new WIPContentService(Broker);
                    break;
                case Directory.eContentService.DAV:
                    // DAV and File read their locations from settings each time a service is
                    // created. A missing DAV setting makes the Uri constructor throw.
                    m_ContentService = new DAVContentService(new Uri(SystemSettings.Get("Directory.DAVURI")));
                    break;
                case Directory.eContentService.File:
                    m_ContentService = new FileContentService(SystemSettings.Get("Directory.FileURI"));
                    // An unrecognised service type leaves m_ContentService null.
                    break;
            }
        }
        #endregion

        #region Properties
        /// <summary>
        /// The date the metadata object was created.
        /// </summary>
        public DateTime Created
        {
            get { return m_Created; }
        }

        /// <summary>
        /// The date the metadata object was last modified.
        /// </summary>
        public DateTime LastModified
        {
            get { return m_Modified; }
        }

        /// <summary>
        /// The logical path used to connect to the metadata
        /// object (i.e /user/folder).
        /// </summary>
        public string Path
        {
            get
            {
                // Top-level objects use the stored RootPath. Every other object is assumed to have
                // an OMFolder parent, so the cast throws otherwise.
                if (m_Parent.NodeType == eNodeType.Root)
                    // The RootPath is read from metadata
                    return m_RootPath;
                else
                    // The path is always the parent folders path plus the name of the object
                    return string.Format(CultureInfo.InvariantCulture, "{0}{1}{2}",
                        ((OMFolder)m_Parent).Path,
                        c_GARRETRAPathDelimiter,
                        m_Name
                    );
            }
        }

        /// <summary>
        /// The Object's SBIP (or GARRETRA.BIP) path.
        /// </summary>
        public string SBIP
        {
            get
            {
                // For example, /Users/a/rpt with public type Report gives /Users/a/rpt(Report).
                return string.Format(CultureInfo.InvariantCulture, "{0}({1})", Path, m_PublicType);
            }
        }

        /// <summary>
        /// The unique GUID for the object.
        /// </summary>
        public string GUID
        {
            get { return m_GUID; }
        }

        /// <summary>
        /// The version of the Object (i.e. Versioned Framework Add-In or PROC SOAP).
        /// </summary>
        public double Version
        {
            get { return m_Version; }
        }

        /// <summary>
        /// The AccessList is a list of objects attached to a metadata object
        /// that have read and/or write access to a metadata object.
        /// </summary>
        public Collection<Identity> AccessList
        {
            get
            {
                // Rebuilt from metadata on every read. Each call queries again and replaces the
                // list ToXML writes.
                m_AccessList = new Collection<Identity>();

                // An object without an ID returns an empty list.
                if (m_ID != null)
                {
                    // Relationships expresses as properties; Group is the one concrete Identity
                    Collection collection = new Collection("Access",
                        typeof(Group), m_ID, this, eNodeType.Branch, true, false);

                    foreach (Identity id in collection)
                    {
                        m_AccessList.Add(id);
                    }
                }

                return m_AccessList;
            }
        }

        /// <summary>
        /// Keywords are extra qualifying words that can be attached to metadata objects for
        /// searching. Currently only used on folders.
        /// </summary>
        public ReadOnlyCollection<string> Keywords
        {
            get
            {
                // A read-only view over the live list, not a copy.
                return new ReadOnlyCollection<string>(m_Keywords);
            }
        }

        /// <summary>
        /// Responsible parties describe people associated with content and the type of
        /// relationship the person has with the content.
        /// </summary>
        public ReadOnlyCollection<ResponsibleParty> ResponsibleParties
        {
            get
            {
                return new ReadOnlyCollection<ResponsibleParty>(m_ResponsibleParties);
            }
        }
        #endregion

        #region ResponsibleParty class

        /// <summary>
        /// Responsible parties describe people associated with the content and the type of relationship the 
        /// person has with the content.
        /// </summary>
        public class ResponsibleParty
        {
            public ResponsibleParty(string name, string displayName, string role)
            {
                Name = name;
                DisplayName = displayName;
                Role = role;
            }

            /// <summary>
            /// Name of the user.
            /// </summary>
            public string Name { get; private set; }

            /// <summary>
            /// The display name of the user. 
            /// </summary>
            public string DisplayName { get; private set; }

            /// <summary>
            /// The type of relationship that the person has with the content. 
            /// </summary>
            public string Role { get; private set; }
        }
        #endregion

        #region IDisposable Members

        /// <summary>
        /// Clean up streams, etc.
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {            
            // Guarded so repeated Dispose calls dispose the content service only once.
            if (!m_fDisposed)
            {
                m_fDisposed = true;

                if (disposing)
                {
                    // Only content services that implement IDisposable are disposed.
                    IDisposable disposableContentService = m_ContentService as IDisposable;
                    if (disposableContentService != null)
                        disposableContentService.Dispose();
                }
            }            
        }
        #endregion

        #region Utilities

        /// <summary>
        /// Parse a Metadata Date/Time string (i.e. 9DEC2005:13:31:45) to
        /// a C# DateTime class.
        /// </summary>
        /// <param name="date">Metadata date string</param>
        /// <returns></returns>
        static private DateTime ParseMetadataDateString(string date)
        {
            try
            {
                // The limit of 4 parts keeps the time fields separate. For example,
                // "09DEC2005:13:31:45" splits into "09DEC2005", "13", "31", "45".
                string[] components = date.Split(new char[] { ':' }, 4);
                // Fixed positions: day is 0-1, month 2-4, year 5-8. A one-digit day shifts these
                // and fails, giving the fallback date.
                int nDay = Int32.Parse(components[0].Substring(0, 2), CultureInfo.InvariantCulture);
                int nYear = Int32.Parse(components[0].Substring(5, 4), CultureInfo.InvariantCulture);
                int nMonth = (int)(eMonth)Enum.Parse(typeof(eMonth), components[0].Substring(2, 3), true);
                int nHour = Int32.Parse(components[1], CultureInfo.InvariantCulture);
                int nMinute = Int32.Parse(components[2], CultureInfo.InvariantCulture);
                int nSecond = Int32.Parse(components[3], CultureInfo.InvariantCulture);
                return new DateTime(nYear, nMonth, nDay, nHour, nMinute, nSecond);
            }
            catch
            {
                // Any malformed date becomes 1970-01-01 instead of an exception.
                return new DateTime(1970, 1, 1);
            }
        }

        /// <summary>
        /// Transforms the path seen in 9.3 to the corresponding path understood
        /// by the 9.4 API.
        /// </summary>
        /// <param name="sbip"></param>
        /// <returns></returns>
        public static string NormalizeFolderSBIP(string sbip)
        {
            //
            // 9.4 workaround, we will handle the logic required to export
            // our 9.3-style SBIP paths, which are not remote URIs, to the
            // 9.4 DirectoryService.Open() API call (which only accepts a URI).
            //
            if (sbip.ToUpperInvariant().StartsWith("SBIP://METASERVER"))
            {
                // The scheme and host prefix is matched case-insensitively and removed, leaving
                // the folder path.
                sbip = sbip.Substring("SBIP://METASERVER".Length);
            }
            sbip = sbip.Trim();
            // Guarantees a leading slash. For example, "Users/a" becomes "/Users/a(Folder)".
            if (!sbip.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                sbip = sbip.Insert(0, "/");
            }
            if (!sbip.EndsWith("(Folder)", StringComparison.OrdinalIgnoreCase))
            {
                // A trailing "(Folder)" is added only if absent, so normalising twice gives the
                // same result.
                return string.Format(CultureInfo.InvariantCulture, "{0}(Folder)", sbip);
            }
            return sbip;
        }

        /// <summary>
        /// Transforms the path seen in 9.3 to the corresponding path understood
        /// by the 9.4 API.
        /// </summary>
        /// <param name="sbip"></param>
        /// <returns></returns>
        public static string NormalizeFileSBIP(string sbip)
        {
            //
            // 9.4 workaround, we will handle the logic required to export
            // our 9.3-style SBIP paths, which are not remote URIs, to the
            // 9.4 DirectoryService.Open() API call (which only accepts a URI).
            //
            if (sbip.ToUpperInvariant().StartsWith("SBIP://METASERVER"))
            {
                sbip = sbip.Substring("SBIP://METASERVER".Length);
            }
            sbip = sbip.Trim();
            if (!sbip.StartsWith("/", StringComparison.OrdinalIgnoreCase))
            {
                sbip = sbip.Insert(0, "/");
            }
            // Any trailing ")" is taken as an existing public type and left alone.
            if (!sbip.EndsWith(")", StringComparison.OrdinalIgnoreCase))
            {
                var extension = System.IO.Path.GetExtension(sbip);
                // The type is derived from the file extension. For example, "/a/b.garretra" gets the
                // public type mapped from ".garretra".
                return string.Format(CultureInfo.InvariantCulture, "{0}({1})", sbip, Util.ExtToPublicType(extension));
            }
            return sbip;
        }
        #endregion

        
    }
            
}
