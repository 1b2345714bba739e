/*
 * Builds a leaf report node from an XML string. The base constructor receives the string first,
 * then this body copies the text of the URI and URIType child elements of the document's last node
 * into read-only properties.
 */
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    public class BIReport : OMBase
    {
        public const string EGAMO_DEVICE_ID = "EGAMO";
        private const string defaultExtension = ".spk2"; // The default extention for OMR Reports

        #region Constructors internal
        internal BIReport(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "BIReport")
        {
            // Holds the element being read so the failure message can name it; it stays null if
            // the failure comes before the first element.
            string currentTag = null;

            try
            {
                XmlNodeList nodeList = m_XML.LastChild.ChildNodes;
                foreach (XmlNode node in nodeList) {
                    currentTag = node.Name;
                    switch (node.Name)
                    {
                        case "URI":
                        {
                            // An empty URI element has no text child, so URI is left null instead
                            // of throwing.
                            if (node.FirstChild == null)
                                break;
                            this.URI = node.FirstChild.Value;
                            break;
                        }

                        case "URIType":
                        {
                            if (node.FirstChild != null)
                                this.URIType = node.FirstChild.Value;
                            break;
                        }
                    }
                }
            }
            catch
            {
                // Propagate a MetadataMissing exception if something mission happens
                string message = string.Format("Required metadata [{0}] missing from {1} [{2}]", currentTag,
                                               this.GetType().Name, m_Name);
                throw new SDSException(eErrorCode.MetadataMissing, message);
            }

            // Drops the parsed document once its values are copied, so m_XML is null on this
            // object from here on.
            m_XML = null;
        }
        #endregion

        #region Public Properties
        public string URI {get; private set;}
        public string URIType { get; private set; }
        #endregion
    }
}
