/*
 * Models a cube directory object read from XML, taking its server and schema names from the
 * children of the document's last node. Any exception during parsing is wrapped in an SDSException
 * with error code XMLParse. That exception carries the source XML and the name of the element
 * being read when it failed.
 */
using System;
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    public class OMCube : OMBase
    {
        internal OMCube(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "Cube")
        {
            string fieldName = null;
            try
            {
                //// Parse XML to initialize object
                XmlNodeList childList = m_XML.LastChild.ChildNodes;
                foreach (XmlNode childNode in childList)
                {
                    fieldName = childNode.Name;
                    switch (childNode.Name)
                    {
                        case "Server":
                        // An empty element leaves the property null instead of failing.
                        if (childNode.FirstChild == null)
                            break;
                        this.ServerName = childNode.FirstChild.Value;
                        break;

                        case "Schema":
                        if (childNode.FirstChild == null)
                            break;
                        this.SchemaName = childNode.FirstChild.Value;
                        break;
                    }
                }
            }
            catch (Exception e)
            {
                SDSException ex = new SDSException(eErrorCode.XMLParse, e);
                ex.Data["xmlStr"] = xmlStr;
                ex.Data["fieldName"] = fieldName;
                throw ex;
            }
            // The document is dropped once parsed, and the values read from it live on in the two
            // properties.
            m_XML = null;
        }

        public string ServerName { get; private set; }

        public string SchemaName { get; private set; }
    }
}
