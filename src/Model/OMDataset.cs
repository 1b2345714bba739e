/*
 * Builds a dataset entry from an XML string. The base constructor loads the XML, and this
 * constructor reads the library name, table name and server references from it before dropping the
 * XML.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    public class OMDataset : OMBase
    {
        internal OMDataset(string xmlStr, Base parent) : base(xmlStr, parent, Base.eNodeType.Leaf, "Table")
        {
            try
            {
                // Only the children of the document's last node are read. Elements with other
                // names are ignored, and an element with no text leaves its property null.
                foreach (XmlNode node in m_XML.LastChild.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Library":
                            if (node.FirstChild != null)
                                m_Library = node.FirstChild.Value;
                            break;
                        case "Servers":
                            // Each child of Servers adds the value of its own last child, so
                            // duplicates are kept in document order. A child with no children
                            // throws and is reported as a parse error.
                            foreach (XmlNode serverNode in node.ChildNodes)
                                m_Servers.Add(serverNode.LastChild.Value);
                            break;
                        case "TableName":
                            if (node.FirstChild != null)
                                m_TableName = node.FirstChild.Value;
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // Any parse failure is rethrown as an XMLParse SDSException, with the source XML
                // attached under the key xmlStr.
                SDSException e = new SDSException(eErrorCode.XMLParse, ex);
                e.Data["xmlStr"] = xmlStr;
                throw e;
            }

            // Set XML to null so it gets nulled out in the global cache
            m_XML = null;
        }

        /// <summary>
        /// Returns the name of the dataset
        /// </summary>
        public string TableName
        {
            get { return m_TableName; }
        }

        /// <summary>
        /// Returns the name of the library
        /// </summary>
        public string Library
        {
            get { return m_Library; }
        }

        /// <summary>
        /// Returns a collection of server object ID references
        /// </summary>
        public Collection<string> Servers
        {
            get { return m_Servers; }
        }

        /// <summary>
        /// Only the constructor fills this collection. The Servers property returns this same
        /// instance, so callers can change its contents.
        /// </summary>
        private readonly Collection<string> m_Servers = new Collection<string>();
        private string m_Library;
        private string m_TableName;
    }
}
