/*
 * Keeps reusable items by priority, with Status marking which are idle. Get reserves a Saved item
 * of the priority, or makes and registers a new one. Return marks a registered item Saved again,
 * and Remove unregisters an item without disposing it. An item whose Expired event fires while its
 * Status is Expired is removed and disposed. Dispose disposes every registered item once.
 */
using System;
using System.Collections.Generic;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Keeps items for reuse: Get hands out an idle item of the asked priority, or makes one through
    /// the factory; Return makes an item idle again; an item that expires while idle is dropped and
    /// disposed.
    /// </summary>
    public class Pool : IDisposable
    {
        private readonly Func<ePriority, IPoolable> m_Factory;
        private readonly List<IPoolable> m_Items = new List<IPoolable>();
        private readonly object m_Sync = new object();
        private bool m_fDisposed;

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(System.Reflection.MethodBase.GetCurrentMethod().DeclaringType);

        public Pool(Func<ePriority, IPoolable> factory)
        {
            m_Factory = factory;
        }

        public IPoolable Get(ePriority priority)
        {
            lock (m_Sync)
            {
                foreach (IPoolable item in m_Items)
                {
                    // Reserved inside the lock, so two callers never take the same idle item.
                    if (item.Priority == priority && item.Status == eState.Saved)
                    {
                        item.Status = eState.Reserved;
                        return item;
                    }
                }
            }

            // The factory runs outside the lock, so concurrent Gets can each make a new item
            // rather than wait; a null from it is returned with nothing registered.
            IPoolable created = m_Factory(priority);
            if (created == null)
                return null;
            created.Expired += OnExpired;
            lock (m_Sync)
                m_Items.Add(created);
            created.Status = eState.Reserved;
            return created;
        }

        public void Return(IPoolable item)
        {
            if (item == null)
                return;
            // An unknown or removed item is ignored, so it never becomes available to Get.
            lock (m_Sync)
                if (!m_Items.Contains(item))
                    return;
            item.Status = eState.Saved;
        }

        public void Remove(IPoolable item)
        {
            if (item == null)
                return;
            lock (m_Sync)
                m_Items.Remove(item);
            // The item is not disposed; the caller owns it afterwards.
            item.Expired -= OnExpired;
        }

        private void OnExpired(object sender, EventArgs e)
        {
            IPoolable item = sender as IPoolable;
            // The event alone is not enough: the item must also report Expired.
            if (item == null || item.Status != eState.Expired)
                return;
            s_Logger.DebugFormat("Pooled item of priority {0} expired; disposing it.", item.Priority);
            Remove(item);
            item.Dispose();
        }

        public void Dispose()
        {
            List<IPoolable> items;
            lock (m_Sync)
            {
                if (m_fDisposed)
                    return;
                m_fDisposed = true;
                // Copied and cleared under the lock, then disposed outside it; a second call
                // returns early.
                items = new List<IPoolable>(m_Items);
                m_Items.Clear();
            }
            foreach (IPoolable item in items)
            {
                item.Expired -= OnExpired;
                item.Dispose();
            }
        }
    }
}
