using System;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// The connection to the metadata server, signed in as one user.
    /// </summary>
    public class OMSProvider : Provider
    {
        public OMSProvider(string host, string port, string user, string password, string securityPackage)
        {
            throw new NotImplementedException("issue 4: OMSProvider");
        }

        public override string ApplicationName { get { throw new NotImplementedException("issue 4"); } }
        public override string HostName { get { throw new NotImplementedException("issue 4"); } }
        public override string Port { get { throw new NotImplementedException("issue 4"); } }
        public override string UserName { get { throw new NotImplementedException("issue 4"); } }
        public override bool IsConnected { get { throw new NotImplementedException("issue 4"); } }
        public override void Connect() { throw new NotImplementedException("issue 4"); }
        public string HostNames { get { throw new NotImplementedException("issue 4"); } }
        public string Ports { get { throw new NotImplementedException("issue 4"); } }
        public string Userid { get { throw new NotImplementedException("issue 4"); } }
        public string Password { get { throw new NotImplementedException("issue 4"); } }
        public eAuthType AuthType { get { throw new NotImplementedException("issue 4"); } }
        public string DefaultServer { get { throw new NotImplementedException("issue 4"); } }
        public string ServerStatus { get { throw new NotImplementedException("issue 4"); } }
        public object Connection { get { throw new NotImplementedException("issue 4"); } }
        public void Disconnect() { throw new NotImplementedException("issue 4"); }
        public void Impersonate(string user) { throw new NotImplementedException("issue 4"); }
        public string GetRepositoryForObject(string id) { throw new NotImplementedException("issue 4"); }
        public Uri GetSecuredServiceURI(string serviceName, AuthenticationManager authManager) { throw new NotImplementedException("issue 4"); }
    }
}
