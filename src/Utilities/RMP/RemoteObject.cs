using System;

namespace GARRETRA.EC.Utilities.RMP
{
    /// <summary>
    /// Base of the objects a host calls. Without a proxy call, calls run inline; with one, Execute
    /// runs the method on a worker thread and hands its serialized result to the host.
    /// </summary>
    public abstract class RemoteObject : IDisposable
    {
        private readonly Action<string, Action<string>> m_ProxyCall;

        protected RemoteObject()
        {
        }

        protected RemoteObject(Action<string, Action<string>> proxyCall)
        {
            m_ProxyCall = proxyCall;
        }

        protected bool AsyncNeeded
        {
            get { return m_ProxyCall != null; }
        }

        protected void Execute(Func<object[], object> method, object[] args)
        {
            throw new NotImplementedException("issue 8: RemoteObject.Execute");
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
        }
    }
}
