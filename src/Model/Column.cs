/*
 * Column is a leaf node for one dataset column. Its constructor stores the raw type, length,
 * format, informat, label, variable number and sort position, and derives a ColumnType from the
 * type text and the two parsed formats.
 */
using System;

using System.Globalization;

using GARRETRA.EC.Format;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Summary description for Column.
    /// </summary>
    public class Column : Base
    {
        // Private Fields
        private ColumnType m_Type;
        private int m_Length;
        private string m_Format;
        private string m_Informat;
        private string m_Label;
        private int m_SortedBy;
        private int m_VarNum;

        // Constructors
        internal Column(
            string name, 
            Base parent, 
            string type, 
            string length, 
            string format, 
            string informat, 
            string label,
            int varnum, 
            int sortedby)
            : base(name, name, parent, eNodeType.Leaf)
        {

            m_Type = DetermineType(type, format, informat);
            // Length text is parsed with the current culture; non-numeric text throws
            // FormatException, while null gives 0.
            m_Length = Convert.ToInt32(length, CultureInfo.CurrentCulture);
            m_Format = format;
            m_Informat = informat;
            m_Label = label;
            m_VarNum = varnum;
            // VarNum and SortedBy are stored as given, without range checks.
            m_SortedBy = sortedby;
        }

        // Public Fields
        public ColumnType DataType
        {
            get { return m_Type; }
        }

        public int Length
        {
            get { return m_Length; }
        }

        public string Format
        {
            get { return m_Format; }
        }

        public string Informat
        {
            get { return m_Informat; }
        }

        public string Label
        {
            get { return m_Label; }
        }

        public int VarNum
        {
            get { return m_VarNum; }
        }

        public int SortedBy
        {
            get { return m_SortedBy; }
        }

        // Private Methods
        private static ColumnType DetermineType(string garretraType, string format, string informat)
        {
            GARRETRAColumnType garretraColumnType;
            // Only the exact lowercase strings "char" and "num" are recognised; anything else,
            // including null, becomes Unknown.
            switch (garretraType)
            {
                case "char":
                    garretraColumnType = GARRETRAColumnType.Character;
                    break;
                case "num":
                    garretraColumnType = GARRETRAColumnType.Numeric;
                    break;
                default:
                    garretraColumnType = GARRETRAColumnType.Unknown;
                    break;
            }

            // Both formats are parsed and passed with the base type to the formatter, which
            // decides the final ColumnType.
            GARRETRAFormat fmt = GARRETRAFormat.Parse(format);
            GARRETRAFormat infmt = GARRETRAFormat.Parse(informat);
            return GARRETRAFormatter.GetColumnType(garretraColumnType, fmt, infmt);
        }
    }
}
