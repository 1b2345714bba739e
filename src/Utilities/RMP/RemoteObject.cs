using System;
using System.Reflection;
using System.Threading;

namespace GARRETRA.EC.Utilities.RMP
{
    /// <summary>
    /// Base of the objects a host calls. Without a proxy call, calls run inline; with one, Execute
    /// runs the method on a worker thread and hands its result, serialized by RMP, to the host through
    /// the proxy call (an exception as a fault). The proxy call's second argument lets the host report
    /// that it could not take a message.
    /// </summary>
    public abstract class RemoteObject : IDisposable
    {
        private readonly Action<string, Action<string>> m_ProxyCall;
        private readonly CountdownEvent m_Running = new CountdownEvent(1);
        private bool m_fDisposed;

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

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
            string methodName = method.Method.Name;
            m_Running.AddCount();
            ThreadPool.QueueUserWorkItem(state =>
            {
                try
                {
                    string message;
                    try
                    {
                        message = RMP.SerializeResult(methodName, method(args));
                    }
                    catch (Exception ex)
                    {
                        s_Logger.Error(String.Format("{0} failed", methodName), ex);
                        message = RMP.SerializeFault(methodName, ex);
                    }
                    m_ProxyCall(message, hostError =>
                        s_Logger.ErrorFormat("The host could not take the result of {0}: {1}", methodName, hostError));
                }
                catch (Exception ex)
                {
                    s_Logger.Error(String.Format("Delivering the result of {0} failed", methodName), ex);
                }
                finally
                {
                    m_Running.Signal();
                }
            });
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Waits for the calls still running on worker threads, so that none runs on a disposed object.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (m_fDisposed || !disposing)
                return;
            m_fDisposed = true;
            m_Running.Signal();
            m_Running.Wait();
        }
    }
}
