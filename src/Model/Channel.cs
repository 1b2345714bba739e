/*
 * Channel is a leaf model node built from metadata XML: its constructor reads archive paths, a URI
 * and the default transport from the child elements, then drops the parsed XML.
 */
using System;

using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Summary description for Channel.
    /// </summary>
    public class Channel : Base
    {
        public enum eTransport
        {
            Archive,
            WebDAV
        }

        internal Channel(string xmlStr, Base parent)
            : base(xmlStr, parent, eNodeType.Leaf)
        {
            // Archive is the default and is kept when DefaultTransport is missing, empty, or
            // anything other than the lowercase "archive" or "webdav".
            Transport = eTransport.Archive;
            string fieldName = null;
            try
            {
                // Reads the child elements of the last node of m_XML; names not listed below are
                // ignored, and an element with no child text leaves its property null.
                XmlNodeList fields = m_XML.LastChild.ChildNodes;
                foreach (XmlNode field in fields)
                {
                    fieldName = field.Name;
                    switch (field.Name)
                    {
                        case "LogicalArchivePath":
                            if (field.FirstChild != null)
                                LogicalArchivePath = field.FirstChild.Value;
                            break;
                        case "PhysicalArchivePath":
                            if (field.FirstChild != null)
                                PhysicalArchivePath = field.FirstChild.Value;
                            break;
                        case "URI":
                            if (field.FirstChild != null)
                                URI = field.FirstChild.Value;
                            break;
                        case "DefaultTransport":
                            if (field.FirstChild != null)
                                switch (field.FirstChild.Value)
                                {
                                    case "archive":
                                        Transport = eTransport.Archive;
                                        break;
                                    case "webdav":
                                        Transport = eTransport.WebDAV;
                                        break;
                                }
                            break;
                    }
                }
            }
            catch (Exception e)
            {
                // Any parse failure is rethrown as SDSException carrying the XML and the name of
                // the field being read when it failed.
                var ex = new SDSException(eErrorCode.XMLParse, e);
                ex.Data["xmlStr"] = xmlStr;
                ex.Data["fieldName"] = fieldName;
                throw ex;
            }

            // clean up and dispose of member fields
            m_XML = null;
        }

        public string LogicalArchivePath { get; private set; }

         public string PhysicalArchivePath { get; private set; }

        public string URI { get; private set; }

        public eTransport Transport { get; private set; }
    }
}
