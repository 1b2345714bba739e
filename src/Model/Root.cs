/*
 * Top node of the object tree, named ":" and bound to a broker. It lazily creates the Servers and
 * OMFolders collections under a shared lock and hands out fresh collections by type name for
 * deferred loading. It can drop and reload its collections after clearing cached metadata.
 * Disposing it disposes any servers that were already loaded.
 */
using System;

namespace GARRETRA.EC.Directory.Model
{
    public sealed class Root : Base, IDisposable
    {
        private bool m_fDisposed;
        /// <summary>
        /// Marked volatile so that the double-checked lazy loads in the getters see a fully
        /// published collection from another thread.
        /// </summary>
        private volatile Collection m_Servers;
        private volatile Collection m_OMFolders;
        private object m_Sync = new object();

        internal Root(Broker broker)
            : base(":", broker, Base.eNodeType.Root)
        {
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            // Repeated Dispose calls return here, so the servers are disposed at most once.
            if (m_fDisposed)
                return;

            m_fDisposed = true;

            if (disposing)
            {
                // Servers are disposed only if the collection was already created, so disposing
                // never triggers a load.
                if (m_Servers != null)
                    foreach (Server srv in m_Servers)
                        srv.Dispose();
            }
        }

        public override Collection GetDeferredCollection(Type type)
        {
            // Matches on the simple type name and builds a new collection on each call. The Action
            // collection is scoped by the broker's SoftwareComponent, while the other two pass
            // null.
            switch (type.Name)
            {
                case "Server":
                    return new Collection(Strings.Servers, typeof(Server), null, this, Base.eNodeType.Tree, true, true);

                case "Action":
                    return new Collection(Strings.Actions, typeof(Action), this.Broker.SoftwareComponent, this, Base.eNodeType.Branch, true, true);

                case "OMFolder":
                    return new Collection(Strings.GARRETRAFolders, typeof(OMFolder), null, this, Base.eNodeType.Branch, true, true);

                default:
                    throw new ArgumentException("Invalid root collection requested");
            }
        }

        public override void Refresh()
        {
            // Cached metadata is cleared first so the reloads below fetch fresh data. The fields
            // are nulled so the getters rebuild the collections instead of returning the old ones.
            if (m_Broker != null && m_Broker.MetadataManager != null)
                m_Broker.MetadataManager.ClearMetadata();

            m_Servers = null;
            m_OMFolders = null;

            m_Servers = Servers;
            m_OMFolders = OMFolders;
        }

        public Collection Servers
        {
            get
            {
                if (m_Servers == null)
                {
                    lock (m_Sync)
                    {
                        // Checked again inside the lock so that two threads that both saw null
                        // create only one collection.
                        if (m_Servers == null)
                            m_Servers = new Collection("Servers", typeof(Server), null, this, Base.eNodeType.Tree, true, false);
                    }
                }
                return m_Servers;
            }
        }

        public Collection OMFolders
        {
            get
            {
                if (m_OMFolders == null)
                {
                    lock (m_Sync)
                    {
                        if (m_OMFolders == null)
                            m_OMFolders = new Collection("OMFolders", typeof(OMFolder), null, this, Base.eNodeType.Branch, true, false);
                    }
                }
                return m_OMFolders;
            }
        }
    }
}
