/*
 * Information-map node built from metadata XML whose one extra value is its data type, read from a
 * DataType child of the last child element.
 */
using System;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Represents an Information Map at the GARRETRA Metadata server
    /// </summary>
    public class InformationMap : OMBase
    {
        #region Constructor

        internal InformationMap(string xmlStr, Base parent) : base(xmlStr, parent, eNodeType.Leaf, "InformationMap.Relational")
        {
            string fieldName = null;
            try
            {
                System.Xml.XmlNodeList nodeList = m_XML.LastChild.ChildNodes;
                foreach (System.Xml.XmlNode xn in nodeList)
                {
                    fieldName = xn.Name;
                    switch (fieldName)
                    {
                        case "DataType":
                            // Enum.Parse is case-sensitive here, so "Relational" yields Relational
                            // but "relational" throws into the catch below; without a DataType
                            // element the value stays Unknown, the enum's zero default.
                            m_DataType = (eDataType)System.Enum.Parse(typeof(eDataType), xn.FirstChild.Value, false);
                            break;
                    }
                }
            }
            catch 
            {
                // Any failure is reported as missing metadata, naming the element being read
                // when it happened.
                string message = String.Format(System.Globalization.CultureInfo.InvariantCulture, 
                    "Required metadata [{0}] missing from {1} [{2}]", fieldName, GetType().Name, m_Name);
                // fieldName holds the element last reached, so a bad DataType value is reported as
                // [DataType] missing.
                throw new SDSException(eErrorCode.MetadataMissing, message);
            }
            // The parsed XML is dropped once the data type has been read.
            m_XML = null;
        }
        #endregion
        #region Types
        public enum eDataType
        {
            Unknown,
            Relational,
            Multidimensional
        }
        #endregion
        #region Public Properties

        public eDataType DataType
        {
            get
            {
                return m_DataType;
            }
        }

        #endregion
        #region Private members
        
        private eDataType m_DataType;

        #endregion
    }
}
