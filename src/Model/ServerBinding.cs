/*
 * Binds a workspace to a copy of a server from the broker's metadata, so libraries and datasets in
 * the user library can be looked up through it. The workspace is either the one a caller passes in
 * or one taken from the server copy itself. Disposing detaches it, returning it only when the
 * binding took it itself, and then disposes the copy.
 */
using System;
using System.Linq;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// This class binds a GARRETRA workspace to a copy of a server from the metadata, so that
    /// libraries and the user's data sets can be accessed through that workspace.
    /// </summary>
    public class ServerBinding : IDisposable
    {
        private bool m_fDisposed;
        /// <summary>
        /// True only when the server-name constructor took the workspace itself; it is passed to
        /// DetachWorkspace on dispose.
        /// </summary>
        private bool m_fReturnWS; // Indicates whether the GARRETRA workspace should be returned
        private Server m_Server;
        private Library m_UserLibrary;
        private GARRETRAWorkspace m_WS;

        public ServerBinding(GARRETRAWorkspace ws, Broker broker)
        {
            // The workspace's Name must name a server in the broker's root, or ArgumentException
            // is thrown.
            if (!broker.Root.Servers.Contains(ws.Name))
                throw new ArgumentException("Server not found.", "ws");

            Server srv = broker.Root.Servers[ws.Name] as Server;

            m_Server = new Server(srv);
            m_WS = ws;
            m_fReturnWS = false;

            m_Server.AttachWorkspace(ws);
        }

        public ServerBinding(string serverName, Broker broker)
        {
            if (!broker.Root.Servers.Contains(serverName))
                throw new ArgumentException("Server not found.", "serverName");

            Server srv = broker.Root.Servers[serverName] as Server;
            // When the source server is not connected, a workspace is fetched and handed straight
            // back before the copy is made.
            if (!srv.IsConnected)
                srv.ReturnWorkspace(srv.GetWorkspace());

            m_Server = new Server(srv);
            m_WS = m_Server.GetWorkspace();
            m_fReturnWS = true;

            m_Server.AttachWorkspace(m_WS);
        }

        public Library GetLibrary(string name)
        {
            return m_Server.Libraries[name] as Library;
        }

        public Dataset GetUserDataset(string name)
        {
            // The user library is fetched and assigned to the workspace on the first call only,
            // then reused.
            if (m_UserLibrary == null)
            {
                m_UserLibrary = m_Server.UserLibrary;
                m_UserLibrary.Assign(m_WS);
            }

            // A name not yet in the user library causes one refresh before the lookup.
            if (!m_UserLibrary.Datasets.Contains(name))
                m_UserLibrary.Refresh();

            return m_UserLibrary.Datasets[name] as Dataset;
        }

        public Server Server
        {
            get { return m_Server; }
        }

        #region IDisposable Members
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        private void Dispose(bool disposing)
        {
            if (m_fDisposed)
                return;

            m_fDisposed = true;
            if (!disposing)
                return;

            // The workspace is detached while the server copy is still alive, and only then is the
            // copy disposed.
            m_Server.DetachWorkspace(m_fReturnWS);
            m_Server.Dispose();
        }
        #endregion
    }
}
