/*
 * Describes one member found inside a bound library. BoundLibrary.PopulateBoundDatasets sets its
 * type and index flag through the internal setters after construction, and its server and
 * read-only status come from the parent library.
 */
using System;
using GARRETRA;

namespace GARRETRA.EC.Directory.Model
{
    public class BoundDataset : Base
    {
        private Dataset.eType           m_Type;
        private bool                    m_fIndexed;

        internal BoundDataset(string name, Base parent) : base(name, name, parent, eNodeType.Leaf)
        {
        }

        #region Properties
        public BoundLibrary BoundLibrary
        {
            get
            {
                // Returns null when the parent is not a BoundLibrary, whereas Server and
                // IsReadOnly cast and throw in that case.
                return (m_Parent as BoundLibrary);
            }
        }
        public Server Server
        {
            get
            {
                return ((BoundLibrary)m_Parent).Server;
            }
        }
        public Dataset.eType Type
        {
            get
            {
                return m_Type;
            }
            internal set
            {
                m_Type = value;
            }
        }
        public bool IsIndexed
        {
            get
            {
                return m_fIndexed;
            }
            internal set
            {
                m_fIndexed = value;
            }

        }
        public bool IsReadOnly
        {
            get
            {
                // Reads the parent's status, so the first read may assign a libref in a workspace
                // to learn it.
                return ((BoundLibrary)m_Parent).IsReadOnly;
            }
            internal set
            {
                m_fReadOnly    = value;
            }
        }

        #endregion
    }
}
