using System;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// A workspace server's connection and the facts it reports about itself.
    /// </summary>
    public class ServerState : ConnectionState
    {
        public ServerState()
        {
        }

        public eConnectStatus GridConnectStatus { get; set; }
        public bool IsConnected { get { return ConnectStatus == eConnectStatus.Connected; } }
        public string GARRETRAVersion { get; private set; }
        public string GARRETRAVersionLong { get; private set; }
        public string ServicePackLevel { get; private set; }
        public string Encoding { get; private set; }
        public string OSName { get; private set; }
        public string OSFamily { get; private set; }
        public string OSVersion { get; private set; }
        public string JobOrProcessID { get; private set; }
        public string ServerUserID { get; private set; }
        public string ClientUserID { get; private set; }
        public string DNSName { get; private set; }
        public int CPUCount { get; private set; }
        public string ModelName { get; private set; }
        public string ModelNumber { get; private set; }
        public string SerialNumber { get; private set; }
        public Server.eFileSystem FileSystem { get; private set; }
        public char PathDelimiter { get; private set; }
        public TimeSpan TimeOffset { get; private set; }

        public void Initialize(GARRETRA.IWorkspace iWS)
        {
            throw new NotImplementedException("issue 5: ServerState.Initialize");
        }

        public void Disconnect()
        {
            throw new NotImplementedException("issue 5: ServerState.Disconnect");
        }

        public string GetTempPath(GARRETRA.IWorkspace iWS)
        {
            throw new NotImplementedException("issue 5: ServerState.GetTempPath");
        }
    }
}
