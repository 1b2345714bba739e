/*
 * Collection is a read-only, name-sorted set of model nodes and is itself a node in the tree. Its
 * constructor either fills it at once through Broker.PopulateCollection or, when deferred, leaves
 * it empty. The broker's loaders add items through the internal Add, which drops duplicate names.
 * Outside callers can look items up by name or sorted index and enumerate them, but the
 * ICollection mutators are refused.
 */
using System;
using System.Globalization;
using System.Collections.Generic;

using System.Diagnostics; //for debugging

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// Summary description for Collection.
    /// </summary>
    public sealed class Collection : Base, ICollection<Base>
    {
        public enum eState 
        { 
            Empty, 
            Populated 
        }

        /// <summary>
        /// Keyed by item name and kept in key order, so indexes follow the sort order, not the
        /// order of Add.
        /// </summary>
        private SortedList<string, Base> m_Items;
        private Type m_ItemType;
        /// <summary>
        /// Extra loader input: Broker.PopulateCollection reads it as an origin for Library
        /// collections, and PopulateFromMetadata passes it as a filter string.
        /// </summary>
        private object m_ItemData;
        private eState m_Status;
        
        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);
        
        //------------ Constructor ----------------------------
        internal Collection(string name, Type itemType, object itemData, Base parent, eNodeType nodeType, bool fIgnoreCase, bool fDefer)
            : base(name, name, parent, nodeType)
        { 
            m_ItemType = itemType;
            m_ItemData = itemData;
            m_fIgnoreCase = fIgnoreCase;
            // Ignore-case collections compare names with the current culture; otherwise the
            // default string comparer is used, which distinguishes case.
            if (fIgnoreCase)
                m_Items = new SortedList<string,Base>(StringComparer.CurrentCultureIgnoreCase);
            else
                m_Items = new SortedList<string,Base>();
            // Deferred collections are not populated by this constructor.
            if (!fDefer)
                Populate();
        }

        //------------ Public methods -------------------------
        public Base GetByIndex(int index)
        {
            // The index runs over the sorted values; an out-of-range index throws
            // ArgumentOutOfRangeException.
            return m_Items.Values[index];
        }

        public Base GetByName(string name)
        {
            if (m_Items.ContainsKey(name))
                return m_Items[name];
            else
                return null;
        }

        public bool Contains(string name)
        {
            return m_Items.ContainsKey(name);
        }
        
        public string GenerateUniqueName(string name)
        {
            string tmpStr = name;
            int i = 1;
            // The first retry uses suffix 2: with "Report" and "Report (2)" present, the result is
            // "Report (3)".
            while (Contains(tmpStr))
            {
                i++;
                tmpStr = string.Format(CultureInfo.InvariantCulture, "{0} ({1})", name, i);
            }
            return tmpStr;
        }

        //----------- Public properties -----------------------
        public Type ItemType
        {
            get { return m_ItemType; }
        }

        internal object ItemData
        {
            get { return m_ItemData; }
        }

        public object this[int index]
        {
            get { return this.GetByIndex(index); }
        }
        
        public object this[string name]
        {
            get { return this.GetByName(name); }
        }

        //-----------Internal methods-------------------------
        internal void Add(string name, Base sdsObject)
        {
            // A name already present is logged and the new object dropped, so the first one wins.
            // A null name makes the sorted list throw ArgumentNullException, which is logged and
            // swallowed; other exceptions propagate.
            try
            {
                //No checking for duplicate names on server
                if (!m_Items.ContainsKey(name))
                    m_Items.Add(name, sdsObject);
                else
                {
                    s_Logger.Warn("Attempt to add duplicate object to collection:");
                    s_Logger.WarnFormat("  Parent Name = {0}, Parent Class = {1}", m_Parent.Name, m_Parent.GetType().Name);
                    s_Logger.WarnFormat("  Name = {0}, Class = {1}", name, sdsObject.GetType().Name);
                }
            }
            catch (ArgumentNullException e)
            {
                s_Logger.ErrorFormat(CultureInfo.InvariantCulture, e.ToString());
            }
            catch
            {
                throw;
            }
        }        

        //---------------------Private methods--------------------------------
        private void Populate()
        {
            // Population happens once: Empty moves to Populated after the broker fills the list,
            // and a second call throws.
            switch (m_Status)
            {
                case eState.Empty:
                    m_Broker.PopulateCollection(this);
                    m_Status = eState.Populated;
                    break;
                case eState.Populated:
                    throw new InvalidOperationException("Collection is already populated");
            }
        }

        #region ICollection<Base> Members

        public int Count
        {
            get { return m_Items.Count; }
        }

        public bool IsReadOnly
        {
            // Always true, because items are added only through the internal Add.
            get { return true; }
        }

        public void Add(Base item)
        {
            throw new NotSupportedException("Add is not supported for external calls");
        }

        void ICollection<Base>.Clear()
        {
            throw new NotSupportedException("Collection is read only");
        }

        public bool Contains(Base item)
        {
            // Membership is by name only, so a different object with the same name counts as
            // contained.
            return m_Items.ContainsKey(item.Name);
        }

        public void CopyTo(Base[] array, int arrayIndex)
        {
            throw new NotSupportedException("CopyTo is not supported in Collection");
        }

        public bool Remove(Base item)
        {
            // Nothing is ever removed; the result is always false.
            return false;
        }

        #endregion
        #region IEnumerable<Base> Members

        public IEnumerator<Base> GetEnumerator()
        {
            return new CollectionEnumerator(this);
        }

        #endregion
        #region IEnumerable Members

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new CollectionEnumerator(this);
        }

        #endregion

        private class CollectionEnumerator : IEnumerator<Base>
        {
            private Collection m_Collection;
            private int m_Count;
            private int m_CurItem;
            private bool m_fDisposed = false;

            public CollectionEnumerator(Collection coll)
            {
                m_Collection = coll;
                // The count is taken once, so items added after the enumerator is created are not
                // visited.
                m_Count = m_Collection.Count;
                m_CurItem = -1;
            }
            #region IEnumerator Members

            object System.Collections.IEnumerator.Current
            {
                get 
                {
                    if (m_CurItem < 0 || m_CurItem >= m_Count)
                        throw new InvalidOperationException("Invalid value of m_CurItem in CollectionEnumerator");
                    return m_Collection.m_Items.Values[m_CurItem];
                }
            }

            #endregion
            #region IEnumerator<Node> Members

            public Base Current
            {
                get 
                {
                    if (m_CurItem < 0 || m_CurItem >= m_Count)
                        throw new InvalidOperationException("Invalid value of m_CurItem in CollectionEnumerator");
                    return m_Collection.m_Items.Values[m_CurItem]; 
                }
            }

            #endregion
            #region IEnumerator Members

            public bool MoveNext()
            {
                m_CurItem++;
                if (m_CurItem >= m_Count)
                    return false;
                else
                    return true;
            }

            public void Reset()
            {
                m_CurItem = -1;
            }

            #endregion

            #region IDisposable Members

            public void Dispose()
            {
                Dispose(true);
                GC.SuppressFinalize(this);
            }

            private void Dispose(bool disposing)
            {
                // Only marks the enumerator disposed; it holds nothing to release.
                if (!m_fDisposed)
                    m_fDisposed = true;
            }
            #endregion
        }

    }
}
