using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Reflection;
using log4net;
using System.Globalization;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.RMP;
using GARRETRA.EC.Security;
using GARRETRA.EC.Utilities.Xml;

namespace GARRETRA.EC.Directory
{
    public class FileProvider
    {
        private static readonly log4net.ILog s_Logger =
                log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        /**
         * Map class name to SortedList mapping object id (key) to definition (value)
        */
        private Dictionary<string, SortedList<string, string>> m_Objects =
                new Dictionary<string, SortedList<string, string>>(StringComparer.CurrentCultureIgnoreCase);
        /// <summary>
        /// Set by every put and by any delete that removes something; nothing in this class ever
        /// resets it, not even Save.
        /// </summary>
        private bool m_fModified;

        public bool Modified
        {
            get { return m_fModified; }
        }

        /// <summary>
        /// Constructor for an empty FileProvider.
        /// </summary>
        internal FileProvider()
        {
        }

        internal FileProvider(XmlDocument doc)
        {
            // Only the first Objects element is read; each child element is one object, and its
            // element name is the class key.
            XmlNodeList objectsNodes = doc.GetElementsByTagName("Objects");
            s_Logger.InfoFormat(CultureInfo.InvariantCulture,
                "File Provider contains {0} object(s)",
                objectsNodes.Count);


            // First, verify that the root node exists
            if (objectsNodes.Count > 0)
            {
                foreach (XmlNode objectNode in objectsNodes[0].ChildNodes)
                {
                    // Management of the objects is handled in a class-wise manner, so that
                    // the mappings will always be of the form Map<ClassName, 'SortedList'>
                    string className = objectNode.Name;
                    
                    SortedList<string, string> objMap;
                    if (m_Objects.ContainsKey(className))
                    {
                        objMap = m_Objects[className];
                    }
                    else
                    {
                        objMap = new SortedList<string, string>();
                        m_Objects.Add(className, objMap);
                    }

                    string xmlDef = null, id = null;

                    /**
                     * Get the object id node.
                    */
                    XmlNode idNode = objectNode.SelectSingleNode("ID");
                    // An ID element that is present but empty is treated like a missing one, and
                    // the object gets a fresh ID.
                    if (idNode != null && idNode.HasChildNodes)
                    {
                        id = idNode.FirstChild.Value;
                        xmlDef = objectNode.OuterXml; // All nodes have ids. So can serialize as is.
                    }
                    else
                    {
                        /**
                         * Doesn't have an ID node, so creates an ID, adds an XML ID node and serializes
                         * the new XML.
                        */
                        id = Guid.NewGuid().ToString("N");
                        // A generated 32-character hex ID is put in front of the object's existing
                        // children. For example, <Server><Name>a</Name></Server> becomes
                        // <Server><ID>…</ID><Name>a</Name></Server>.
                        xmlDef = string.Format(CultureInfo.InvariantCulture,
                            "<{0}><ID>{1}</ID>{2}</{0}>", className, id, objectNode.InnerXml);
                    }

                    // Finally, map the object
                    objMap.Add(id, xmlDef);
                }
            }
        }

        /// <summary>
        /// Retrieves just one object that matches the known criteria from the list. 
        /// This method is needed by the Security Manager when it already has an id 
        /// for an object and a list would be wasteful.
        /// </summary>
        /// <param name="className">Full name of type of object to fetch</param>
        /// <param name="parms">
        /// Additional information about the type of object. In the 0th
        /// position, is the unique name. Optional Parent id to supply in 1st position.
        /// </param>
        internal string GetObject(string className, string[] parms)
        {
            // This value is matched against the Name element, not ID; the first object whose name
            // matches wins.
            string name = parms[0];

            if (m_Objects.ContainsKey(className))
            {
                XmlDocument xmlDef = new XmlDocument();
                SortedList<string, string> objMap = m_Objects[className];

                foreach (string xmlStr in objMap.Values)
                {
                    xmlDef.LoadXml(xmlStr);
                    // The name goes straight into the XPath inside double quotes, so a name that
                    // contains a double quote breaks the query.
                    if (xmlDef.SelectSingleNode(string.Format(CultureInfo.InvariantCulture,
                        "{0}[Name = \"{1}\"]", className, name)) != null)
                    {
                        return xmlStr;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Creates a list of all instances of the object. In this context, instance means
        /// any object, even the root.
        /// </summary>
        /// <param name="className">Full name of type of object to fetch</param>
        /// <param name="parms">
        /// Additional information about the type of object. In the 0th
        /// position is the full parent name, in the 1st position the parent id.
        /// </param>
        internal List<String> GetObjects(string className, string[] parms)
        {
            List<String> serialized = new List<String>();
            if (m_Objects.ContainsKey(className))
            {
                SortedList<string, string> objMap = m_Objects[className];
                string name = parms[0];
                string id = parms[1];

                foreach (string xmlStr in objMap.Values)
                {
                    // A parent name of Root returns every object of the class; otherwise this is a
                    // plain ordinal text search for a Parent element that holds the given id.
                    if (name == "Root" || xmlStr.IndexOf(string.Format(CultureInfo.InvariantCulture,
                        "<Parent>{0}</Parent>", id), StringComparison.Ordinal) != -1)
                    {
                        serialized.Add(xmlStr);
                    }
                }
            }
            
            return serialized;
        }

        /// <summary>
        /// Stores the serialized object in our in memory pool. As an alternative to
        /// providing a tree-like structure, we map each object by type in the form of
        /// a list keyed by the object's unique identifier.
        /// </summary>
        /// <param name="typeName">Type of object to store.</param>
        /// <param name="xmlStr">The xml representation of the object.</param>
        internal void PutObject(string typeName, string xmlStr)
        {
            SortedList<string, string> objMap;
            if (m_Objects.ContainsKey(typeName))
            {
                objMap = m_Objects[typeName];
            }
            else
            {
                objMap = new SortedList<string, string>();
                m_Objects[typeName] = objMap;
            }

            string id = "";
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xmlStr);

            /**
             * Test against ID case.
            */
            XmlNode idNode = xDoc.SelectSingleNode("*/ID");
            if (idNode != null && idNode.HasChildNodes)
            {
                /**
                 * It is an existing object, so needs no Id assignment.
                */
                id = idNode.FirstChild.Value;
                // An ID that is not in the map falls through to the name lookup below rather than
                // being stored under that ID.
                if (objMap.ContainsKey(id))
                {
                    objMap[id] = xmlStr;
                    m_fModified = true;
                    return;
                }
            }

            /**
             * Not known by ID. May be a new object; however, creation can also happen during export.
            */
            XmlDocument objectDfn = new XmlDocument();
            // The object must have a Name element with text, or this line throws.
            string objectName = xDoc.SelectSingleNode("*/Name").FirstChild.Value;
            foreach (string objStr in objMap.Values)
            {
                objectDfn.LoadXml(objStr);
                if (objectDfn.SelectSingleNode(string.Format(CultureInfo.InvariantCulture,
                    "{0}[Name = \"{1}\"]", typeName, objectName)) != null)
                {
                    /**
                     * Object exists, so let's update it.
                    */
                    id = objectDfn.SelectSingleNode("*/ID").FirstChild.Value;
                    // The stored ID replaces any the object carried and is appended after the
                    // other children, not put first, so stored objects may differ in element order.
                    xmlStr = AddID(xmlStr, id);
                    objMap[id] = xmlStr;
                    m_fModified = true;
                    return;
                }
            }

            // A new object gets a fresh ID element in front of its children; any empty ID element
            // already inside InnerXml stays alongside it.
            id = Guid.NewGuid().ToString("N");
            string serialized = string.Format(CultureInfo.InvariantCulture,
                "<{0}><ID>{1}</ID>{2}</{0}>", typeName, id, xDoc.DocumentElement.InnerXml);


            objMap.Add(id, serialized);
            m_fModified = true;
        }

        /// <summary>
        /// Removes the serialized object from our in memory pool.
        /// </summary>
        /// <param name="parms">
        /// Additional information about the type of object. In the 0th position
        /// is its unique identifier.
        /// </param>
        internal void DeleteObject(string className, string[] parms)
        {
            if (!m_Objects.ContainsKey(className))
            {
                return;
            }

            string id = parms[0];
            SortedList<string, string> objMap =
                    m_Objects[className];

            if (objMap.ContainsKey(id))
            {
                objMap.Remove(id);
                m_fModified = true;
            }
        }

        /// <summary>
        /// Stores objects in our in-memory pool to the external store.
        /// </summary>
        /// <param name="xml">Writer the objects are written to</param>
        internal void Save(XmlTextWriter xml)
        {
            s_Logger.Info("Save objects to file requested");

            XmlDocument objDef = new XmlDocument();

            xml.WriteStartElement("Objects");

            // Objects are written class by class, and by ID within each class, because SortedList
            // keeps keys in order.
            foreach (SortedList<string, string> objMap in m_Objects.Values)
            {
                foreach (string xmlStr in objMap.Values)
                {
                    objDef.LoadXml(xmlStr);
                    objDef.WriteTo(xml);
                }
            }

            xml.WriteEndElement();
            // This logs the number of classes, not the number of objects written.
            s_Logger.InfoFormat(CultureInfo.InvariantCulture,
                "{0} object(s) saved", m_Objects.Count);
        }

        #region Private Methods

        /// <summary>
        /// Appends an 'ID' child element to the existing set of child
        /// elements, in place of any 'ID' element already there.
        /// </summary>
        /// <param name="xml">
        /// Existing XML representation to which we will append the 'ID'
        /// child element.</param>
        /// <param name="id">
        /// The new unique Guid that will be serialized into the 'ID' element
        /// </param>
        private static string AddID(string xml, string id)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.LoadXml(xml);
            foreach (XmlNode old in xDoc.DocumentElement.SelectNodes("ID").Cast<XmlNode>().ToList())
                xDoc.DocumentElement.RemoveChild(old);
            XmlDocumentFragment f = xDoc.CreateDocumentFragment();
            f.InnerXml = string.Format(CultureInfo.InvariantCulture, "<ID>{0}</ID>", id);
            xDoc.DocumentElement.AppendChild(f);
            return xDoc.OuterXml;
        }
        #endregion
    }
}
