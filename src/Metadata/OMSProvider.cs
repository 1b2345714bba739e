using System;
using System.Globalization;
using System.Reflection;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Directory.WebServices;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// The connection to the metadata server, signed in as one user.
    /// </summary>
    public class OMSProvider : Provider
    {
        private readonly string m_HostName;
        private readonly string m_Port;
        private readonly string m_Userid;
        private readonly string m_Password;
        private readonly string m_SecurityPackage;
        private string m_ImpersonateUser;
        private SASOMI.MetadataConnection m_Connection;

        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public OMSProvider(string host, string port, string user, string password, string securityPackage)
        {
            m_HostName = host;
            m_Port = port;
            m_Userid = user;
            m_Password = password;
            m_SecurityPackage = securityPackage;
        }

        public override string ApplicationName { get { return AppDomain.CurrentDomain.FriendlyName; } }
        public override string HostName { get { return m_HostName; } }
        public override string Port { get { return m_Port; } }

        /// <summary>
        /// The user the connection acts as: the signed-in user, or the one a trusted user impersonates.
        /// </summary>
        public override string UserName { get { return m_Connection != null ? m_Connection.UserName : m_Userid; } }
        public override bool IsConnected { get { return m_Connection != null && m_Connection.IsOpen; } }

        /// <summary>
        /// Signs the user in at the metadata server on host:port; no server there fails with a
        /// Connection error, a refused user id or password with an Authentication error.
        /// </summary>
        public override void Connect()
        {
            s_Logger.DebugFormat("Connecting to {0}:{1} as {2} (security package {3})", m_HostName, m_Port, m_Userid, m_SecurityPackage);
            int port;
            SASOMI.MetadataServer server = int.TryParse(m_Port, NumberStyles.Integer, CultureInfo.InvariantCulture, out port) ?
                SASOMI.MetadataServer.Find(m_HostName, port) : null;
            if (server == null)
                throw new SDSException(eErrorCode.Connection, string.Format(CultureInfo.InvariantCulture, "No metadata server at {0}:{1}", m_HostName, m_Port));
            try
            {
                m_Connection = server.Connect(m_Userid, m_Password);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SDSException(eErrorCode.Authentication, e.Message, e);
            }
            try
            {
                if (m_ImpersonateUser != null)
                    Impersonate(m_ImpersonateUser);
            }
            catch
            {
                Disconnect();
                throw;
            }
        }

        public string HostNames { get { return m_HostName; } }
        public string Ports { get { return m_Port; } }
        public string Userid { get { return m_Userid; } }
        public string Password { get { return m_Password; } }
        public eAuthType AuthType { get { return eAuthType.UserPassword; } }
        public string DefaultServer { get { return Session.DefaultServer; } }
        public string ServerStatus { get { return Session.Status; } }
        public object Connection { get { return m_Connection; } }

        public void Disconnect()
        {
            if (m_Connection != null)
                m_Connection.Close();
            m_Connection = null;
        }

        /// <summary>
        /// A trusted user acts as another user from now on, or from the sign-in when not yet connected.
        /// </summary>
        public void Impersonate(string user)
        {
            m_ImpersonateUser = user;
            if (m_Connection == null)
                return;
            try
            {
                m_Connection.Impersonate(user);
            }
            catch (UnauthorizedAccessException e)
            {
                throw new SDSException(eErrorCode.Authentication, e.Message, e);
            }
        }

        /// <summary>
        /// The name of the repository that holds the object, or null when it holds no such object.
        /// </summary>
        public string GetRepositoryForObject(string id)
        {
            return Session.HasObject(id) ? Session.RepositoryName : null;
        }

        /// <summary>
        /// The registered URL of a web service.
        /// </summary>
        public Uri GetSecuredServiceURI(string serviceName, AuthenticationManager authManager)
        {
            string url = Session.GetServiceURL(serviceName);
            if (url == null)
                throw new WebServicesException(WebServicesException.eErrorCode.ServiceNotFound,
                    string.Format(CultureInfo.InvariantCulture, "Web service {0} is not registered", serviceName));
            return new Uri(url);
        }

        /// <summary>
        /// The open connection; without one the metadata cannot be reached.
        /// </summary>
        internal SASOMI.MetadataConnection Session
        {
            get
            {
                if (!IsConnected)
                    throw new MetadataException(eErrorCode.ConnectionRequired, "Not connected to the metadata server");
                return m_Connection;
            }
        }
    }
}
