// Stand-in for the metadata server (namespace SASOMI): an in-process server over a repository file.
// Contract shared by the metadata code (issue 4 fills it in) and the object manager stand-in (issue 5
// calls it); members may be added, these signatures stay.
using System;

namespace SASOMI
{
    /// <summary>
    /// A signed-in connection to the metadata server; the object manager looks up workspace servers
    /// by logical name through it.
    /// </summary>
    public interface IOMI
    {
        /// <summary>The user this connection acts as (after any impersonation).</summary>
        string UserName { get; }

        /// <summary>
        /// The workspace server registered under a logical name: its host, port and authentication
        /// domain; false when there is none.
        /// </summary>
        bool FindLogicalServer(string logicalName, out string host, out int port, out string authDomain);
    }

    public partial class MetadataServer
    {
        /// <summary>Starts an in-process server at host:port over a repository file.</summary>
        public static MetadataServer Start(string host, int port, string repositoryFile)
        {
            throw new NotImplementedException("issue 4: MetadataServer.Start");
        }

        /// <summary>The server started at host:port, or null.</summary>
        public static MetadataServer Find(string host, int port)
        {
            throw new NotImplementedException("issue 4: MetadataServer.Find");
        }

        /// <summary>Stops the server; its address is free again.</summary>
        public void Stop()
        {
            throw new NotImplementedException("issue 4: MetadataServer.Stop");
        }

        /// <summary>
        /// Whether a started server's repository holds an account with this user id and password:
        /// the accounts the workspace server stand-in accepts.
        /// </summary>
        public static bool CheckAccount(string userid, string password)
        {
            throw new NotImplementedException("issue 4: MetadataServer.CheckAccount");
        }

        /// <summary>
        /// True once for a one-time password that a started server issued to this user; false after.
        /// </summary>
        public static bool RedeemOneTimePassword(string userid, string password)
        {
            throw new NotImplementedException("issue 4: MetadataServer.RedeemOneTimePassword");
        }
    }
}
