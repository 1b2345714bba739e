/*
 * Models a library directory object read from XML, whose only value of its own is the library
 * reference in the Libref element.
 */
using System;
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    public class OMLibrary : OMBase
    {

        internal OMLibrary(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "Library")
        {
            string fieldName = null;
            try
            {
                //// Parse XML to initialize objectRef
                XmlNodeList childList = m_XML.LastChild.ChildNodes;
                foreach (XmlNode childNode in childList)
                {
                    fieldName = childNode.Name;
                    switch (childNode.Name)
                    {
                        case "Libref":
                            // Unlike the cube's fields, an empty Libref is not skipped. FirstChild
                            // is null, so the access throws, and the catch reports it as an
                            // XMLParse error with fieldName "Libref".
                            this.Libref = childNode.FirstChild.Value;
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
            m_XML = null;
        }

        public string Libref { get; private set; }
    }
}
