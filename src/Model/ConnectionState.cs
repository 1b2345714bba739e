/*
 * Holds a connection's status as a single value that several threads can share.
 */
namespace GARRETRA.EC.Directory.Model
{
    public class ConnectionState
    {
        public enum eConnectStatus { None, Pending, Initialize, Canceled, Connected }

        /// <summary>
        /// volatile makes each read see the latest write from any thread, without a lock.
        /// </summary>
        internal volatile eConnectStatus m_ConnectStatus;

        public ConnectionState()
        {
        }

        public eConnectStatus ConnectStatus
        {
            get { return m_ConnectStatus; }
            set { m_ConnectStatus = value; }
        }


    }
}
