using System;
using System.ComponentModel;
using System.Globalization;
using System.Xml;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Root of every directory tree node: holds the name, display name, parent and broker, and
    /// builds a path from the chain of parents.
    /// </summary>
    public abstract class Base
    {
        // Public Enumerations

        // Defines the traversability of Directory tree - Leaf has no children, Branch can have children
        // Tree means that children are only of a particular type (e.g. contents, members, columns)


        /// <summary>
        /// This enum is used by the EC.Directory.Model.Base.NodeType property to indicate the type of the current Base node.
        /// Represents the node type within the Directory Tree component at which point the content is located.
        /// </summary>
        public enum eNodeType
        {
            /// <summary>
            /// Leaf - has no children
            /// </summary>
            Leaf,
            /// <summary>
            /// Has children
            /// </summary>
            Branch,
            /// <summary>
            /// Has special types of children based on the content it represents
            /// </summary>
            Tree,
            /// <summary>
            /// The root element of the Directory
            /// </summary>
            Root
        }
        /// <summary>
        /// This enum is used to determine whether the data contained within an EC.Directory.Model.Base
        /// derived object has been retrieved from the metadata repository, pulled live from the OMS
        /// or both.
        /// </summary>
        [Flags]
        public enum eOrigin
        {
            /// <summary>
            /// No values set
            /// </summary>
            Unknown = 0x0,
            /// <summary>
            /// Data was pulled from the metadata repository
            /// </summary>
            Metadata = 0x1,
            /// <summary>
            /// Data was pulled from the OMS
            /// </summary>
            Live = 0x2,
            /// <summary>
            /// Data was pulled from the OMS as well as from the metadata repository
            /// </summary>
            All = 0xFF
        }

        // internal fields
        internal string         m_Name;
        internal string         m_OriginalName;
        internal string         m_DisplayName;
        internal string         m_Description;
        internal string         m_CollectionName;
        internal string         m_ID;
        internal bool           m_fIgnoreCase               = true;
        internal bool           m_fReadOnly;
        internal XmlDocument    m_XML;
        internal Broker         m_Broker;
        internal Base           m_Parent;
        internal eNodeType      m_NodeType;

        #region Protected Constructor
        /// <summary>
        /// Root element constructor
        /// </summary>
        protected Base()
        {
        }
        protected Base(
            string name,
            Broker broker,
            eNodeType nodeType)
        {
            // Root-level constructor: no parent or collection name is set, so FullName cannot be
            // read on a node built this way.
            m_Name          = name;
            m_Broker        = broker;
            m_NodeType      = nodeType;
        }

        protected Base(
            string  name,
            string  displayName,
            Base    parent,
            eNodeType   nodeType)
        {
            m_Name          = name;
            m_OriginalName  = name;
            m_DisplayName   = displayName;
            m_Parent        = parent;
            // Every child shares its parent's broker, so parent must not be null here.
            m_Broker        = parent.Broker;
            // The collection name comes from the runtime type name, so a subclass sees its own
            // class name here and not Base.
            m_CollectionName= Util.ClassNameToCollectionName(this.GetType().Name);
            m_NodeType      = nodeType;
        }

        /// <summary>
        /// Reads Name, ID, DisplayName, Description and ReadOnly from the child elements of the
        /// document's last node. Unknown elements are ignored.
        /// </summary>
        protected Base(
                    string  xml,
                    Base parent,
                    eNodeType nodeType)
            :
            this(
                    null,
                    null,
                    parent,
                    nodeType)
        {
            try
            {
                m_XML = new XmlDocument();
                m_XML.LoadXml(xml);

                // LastChild is used so that an XML declaration placed before the root element is
                // skipped.
                XmlNodeList nodeList = m_XML.LastChild.ChildNodes;
                foreach (XmlNode node in nodeList)
                {
                    switch (node.Name)
                    {
                        case "Name":
                        {
                            // Name and ID have no null check, so an empty element throws and is
                            // reported as an XML parse error.
                            m_Name = node.FirstChild.Value;
                            m_OriginalName = m_Name;
                            break;
                        }

                        case "ID":
                        {
                            m_ID = node.FirstChild.Value;
                            break;
                        }

                        case "DisplayName":
                        {
                            if (node.FirstChild == null)
                                break;
                            m_DisplayName = node.FirstChild.Value;
                            break;
                        }

                        case "Description":
                        {
                            if (node.FirstChild == null)
                                break;
                            m_Description = node.FirstChild.Value;
                            break;
                        }

                        case "ReadOnly":
                        {
                            if (node.FirstChild != null)
                                m_fReadOnly = Convert.ToBoolean(node.FirstChild.Value, CultureInfo.InvariantCulture);
                            break;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // The raw XML is attached to the exception so that a failed parse can be traced
                // back to its input.
                SDSException ex = new SDSException(eErrorCode.XMLParse, e);
                ex.Data["xml"] = xml;
                throw ex;
            }

            // When no DisplayName element has text, the display name falls back to the name.
            if (m_DisplayName == null)
                m_DisplayName = m_Name;
        }
        #endregion

        #region Abstract/Virtual methods/properties

        virtual public Collection GetDeferredCollection(Type type) { return null; }
        virtual public void Update() { m_OriginalName = m_Name; }
        virtual public string ToXML()
        {
            return null;
        }
        virtual public void Refresh()
        {
        }
        #endregion

        #region Utility methods
        /// <summary>
        /// Rejects names containing any of \ / : * ? " &lt; &gt; |. A null name throws rather than
        /// returning false.
        /// </summary>
        static public bool IsValidName(string name)
        {
            return (name.IndexOfAny(new[]{'\\','/',':','*','?','"','<','>','|'}) == -1);
        }
        #endregion

        #region Properties
        public string Name
        {
            get
            {
                return m_Name;
            }
            set
            {
                m_Name = value;
            }
        }
        public string DisplayName
        {
            get
            {
                return m_DisplayName;
            }
        }
        public string Description
        {
            get
            {
                return m_Description;
            }
            set
            {
                m_Description = value;
            }
        }
        public string FullName
        {
            get
            {
                // Needs a parent; for a node with no parent this throws.
                if (m_Parent.NodeType == eNodeType.Root)
                    return string.Format(CultureInfo.InvariantCulture, @"SDS://{0}/{1}",
                        m_CollectionName, m_Name);
                else
                    return string.Format(CultureInfo.InvariantCulture, @"{0}/{1}/{2}",
                        m_Parent.FullName, m_CollectionName, m_Name);
            }
        }
        public bool IgnoreCase
        {
            get
            {
                return m_fIgnoreCase;
            }
        }
        public Base Parent
        {
            get
            {
                return m_Parent;
            }
        }
        public Broker Broker
        {
            get
            {
                return m_Broker;
            }
            internal set
            {
                m_Broker = value;
            }
        }
        public eNodeType NodeType
        {
            get
            {
                return m_NodeType;
            }
        }
        public string ID
        {
            get
            {
                return m_ID;
            }
        }
        public bool ReadOnly
        {
            get
            {
                return m_fReadOnly;
            }
        }
        #endregion
    }
}
