/*
 * Represents a group identity that is read from XML and written back out as a GROUP document.
 * Update turns the group into XML with ToXML, sends it to the broker under its runtime type, and
 * then runs the base update.
 */
using System.Xml;
using System.IO;

namespace GARRETRA.EC.Directory.Model
{
    public class Group : Identity
    {

        internal Group(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf)
        {
            // The source XML is released once the base constructor has read it, and ToXML rebuilds
            // the document from the fields.
            m_XML = null;
        }

        public override string ToXML()
        {
            StringWriter strWriter = new StringWriter();
            XmlTextWriter xmlWriter = new XmlTextWriter(strWriter);
            xmlWriter.WriteStartDocument();
            xmlWriter.WriteStartElement("GROUP");
            xmlWriter.WriteElementString("Name", m_Name);
            xmlWriter.WriteElementString("ID", m_ID);
            xmlWriter.WriteElementString("Description", m_Description);
            // The group's access to the object whose access list it was read from: R, W or RW.
            OMBase owner = m_Parent as OMBase;
            // Access is written only when the parent is an OMBase. A group under any other parent
            // gets no Access element.
            if (owner != null)
            {
                xmlWriter.WriteStartElement("Access");
                xmlWriter.WriteAttributeString("Object", owner.ID);
                xmlWriter.WriteString((ReadAccess ? "R" : "") + (WriteAccess ? "W" : ""));
                xmlWriter.WriteEndElement();
            }
            xmlWriter.WriteEndElement();
            xmlWriter.WriteEndDocument();
            return strWriter.ToString();
        }
        public override void Update()
        {
            m_Broker.PutObject(this.GetType(),ToXML());
            base.Update();
        }

    }
}
