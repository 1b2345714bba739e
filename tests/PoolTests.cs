/*
 * Checks Pool with a test item that behaves like a workspace. Get builds an item of the asked
 * priority through the factory, or hands back an idle one of that priority. Return marks an item
 * Saved and so starts its lifetime timer, and an idle item that expires is dropped and disposed.
 * Remove drops an item without disposing it, and disposing the pool disposes items both in use and
 * idle.
 */
using System;
using System.Threading;
using GARRETRA.EC.Utilities;
using Xunit;

namespace Tests
{
    public class PoolTests
    {
        [Fact]
        public void PoolHandsOutIdleItemsOfTheAskedPriorityOrMakesThem()
        {
            using (var pool = new Pool(p => new Item(p, Timeout.Infinite)))
            {
                var a = (Item)pool.Get(ePriority.Medium);
                var b = (Item)pool.Get(ePriority.Medium);
                Assert.NotSame(a, b);
                pool.Return(a);
                Assert.Equal(eState.Saved, a.Status);
                // An idle Medium item is not handed out for Low, so a new Low item is built.
                var low = (Item)pool.Get(ePriority.Low);
                Assert.Equal(ePriority.Low, low.Priority);
                Assert.NotSame(a, low);
                // The idle item is reused and set to Reserved, which stops its timer.
                Assert.Same(a, pool.Get(ePriority.Medium));
                Assert.Equal(eState.Reserved, a.Status);
                pool.Return(a);
                pool.Remove(a);
                Assert.NotSame(a, pool.Get(ePriority.Medium));
                Assert.False(a.Disposed);
            }
        }

        [Fact]
        public void AnIdleItemThatExpiresIsDroppedAndDisposed()
        {
            // With a 50 ms lifetime, Return sets Saved, which arms the timer. When it fires, the
            // item raises Expired, and the test waits up to ten seconds for the pool to dispose
            // it.
            using (var pool = new Pool(p => new Item(p, 50)))
            {
                var a = (Item)pool.Get(ePriority.Medium);
                pool.Return(a);
                Assert.True(a.DisposedEvent.Wait(10000));
                Assert.NotSame(a, pool.Get(ePriority.Medium));
            }
        }

        [Fact]
        public void DisposingThePoolDisposesEveryItem()
        {
            var pool = new Pool(p => new Item(p, Timeout.Infinite));
            var inUse = (Item)pool.Get(ePriority.Medium);
            var idle = (Item)pool.Get(ePriority.Medium);
            pool.Return(idle);
            pool.Dispose();
            Assert.True(inUse.Disposed && idle.Disposed);
        }

        /// <summary>
        /// Like a workspace: saving it starts its lifetime, after which it marks itself expired.
        /// </summary>
        private sealed class Item : IPoolable
        {
            /// <summary>
            /// Created with no due time, so it does not fire until Status is set to Saved.
            /// </summary>
            private readonly Timer m_Timer;
            private readonly int m_Lifetime;
            private eState m_Status = eState.Started;

            public Item(ePriority priority, int lifetime)
            {
                Priority = priority;
                m_Lifetime = lifetime;
                m_Timer = new Timer(state => { Status = eState.Expired; Expired?.Invoke(this, EventArgs.Empty); });
            }

            public ePriority Priority { get; set; }
            public event EventHandler<EventArgs> Expired;
            public readonly ManualResetEventSlim DisposedEvent = new ManualResetEventSlim();
            public bool Disposed { get { return DisposedEvent.IsSet; } }

            public eState Status
            {
                get { return m_Status; }
                // Saved arms a one-shot timer of m_Lifetime milliseconds and Reserved disarms it.
                // Other states leave the timer as it is, so setting Expired from the callback does
                // not rearm it.
                set
                {
                    m_Status = value;
                    if (value == eState.Saved)
                        m_Timer.Change(m_Lifetime, Timeout.Infinite);
                    else if (value == eState.Reserved)
                        m_Timer.Change(Timeout.Infinite, Timeout.Infinite);
                }
            }

            public void Dispose()
            {
                m_Timer.Dispose();
                DisposedEvent.Set();
            }
        }
    }
}
