/*
 * Base for project objects stored as files. It adds its own XML parsing to the OMFile constructor
 * and writes metadata under a Project element instead of OMFile.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    public abstract class ProjectBase : OMFile
    {
        internal ProjectBase(string publicType) : base(publicType)
        {
        }

        internal ProjectBase(string xmlStr, Base parent, string publicType)
            : base(xmlStr, parent, publicType)
        {
            try
            {
                foreach (XmlNode node in m_XML.LastChild.ChildNodes)
                {
                    switch (node.Name)
                    {
                        case "Sources":
                            break;
                    }
                }
            }
            catch (System.Exception ex)
            {
                // A parse failure, including a null m_XML or one with no last child, is rethrown
                // as an XMLParse SDSException with the source XML under the key xml.
                SDSException e = new SDSException(eErrorCode.XMLParse, ex);
                e.Data["xml"] = xmlStr;
                throw e;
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
            xtw.Formatting = System.Xml.Formatting.Indented;

            xtw.WriteStartDocument();

            xtw.WriteStartElement("Project");
            xtw.WriteElementString("Name", Name);
            xtw.WriteElementString("Description", Description);
            xtw.WriteElementString("ID", ID);
            // Parent must be an OMFolder. A null parent throws NullReferenceException, and any
            // other parent type throws InvalidCastException.
            xtw.WriteElementString("ParentID", ((OMFolder)Parent).ID);
            // The base writer then appends its own elements inside the Project element before that
            // element is closed.
            ToXML(xtw);

            xtw.WriteEndElement();
            xtw.WriteEndDocument();

            return sw.ToString();
        }
    }
}
