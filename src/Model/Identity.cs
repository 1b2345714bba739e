/*
 * Base for identities built from metadata XML, holding read and write access flags. The XML
 * constructor sets them from Access elements among the last child's children, while the other
 * constructor passes null names and leaves both flags false.
 */
using System;
using System.Xml;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Represents an identity in a GARRETRA distribution
    /// </summary>
    public abstract class Identity : Base
    {
        #region Constructor

        internal Identity(Base parent, eNodeType nodeType) : base(null, null, parent, nodeType) { }

        internal Identity(string xmlStr, Base parent, eNodeType nodeType) : base(xmlStr, parent, nodeType)
        {
            try
            {
                // Only Access elements are read and other elements are skipped; if Access appears
                // more than once, flags set by an earlier one stay set, so "R" then "W" gives
                // both.
                XmlNodeList nodeList = m_XML.LastChild.ChildNodes;
                foreach (XmlNode xn in nodeList)
                {
                    string elementName = xn.Name;
                    switch (elementName)
                    {
                        case "Access":
                            // The access text sets the flags: R gives read, W gives write, RW or
                            // WR give both, and any other value, or none, leaves both off.
                            switch (xn.InnerText)
                            {
                                case "R":
                                    m_fReadAccess = true;
                                    break;
                                case "W":
                                    m_fWriteAccess = true;
                                    break;
                                case "RW":
                                case "WR":
                                    m_fReadAccess = true;
                                    m_fWriteAccess = true;
                                    break;
                            }
                            break;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while walking the XML, such as a missing last child, is rethrown as
                // an XMLParse error with the original as inner exception.
                throw new SDSException(eErrorCode.XMLParse, ex);
            }
        }

        #endregion
        #region Public Properties

        public bool ReadAccess
        {
            get
            {
                return m_fReadAccess;
            }
            set
            {
                m_fReadAccess = value;
            }
        }

        public bool WriteAccess
        {
            get
            {
                return m_fWriteAccess;
            }
            set
            {
                m_fWriteAccess = value;
            }
        }
        #endregion
        #region Private Members

        private bool m_fReadAccess;
        private bool m_fWriteAccess;

        #endregion
    }

}
