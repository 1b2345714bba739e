// Stand-in for the object manager's interop (namespace GARRETRAObjectManager): server and login
// definitions, the factory that creates workspaces on the stand-in workspace server, and the
// keeper of created objects that the OLE DB stand-in searches.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;

namespace GARRETRAObjectManager
{
    public enum Protocols
    {
        ProtocolCOM = 0,
        ProtocolBridge = 2
    }

    public interface ServerDef
    {
        string Name { get; set; }
        string LogicalName { get; set; }
        string MachineDNSName { get; set; }
        int Port { get; set; }
        Protocols Protocol { get; set; }
        string ServiceName { get; set; }
        string BridgeSecurityPackage { get; set; }
        string BridgeEncryptionAlgorithm { get; set; }
        int BridgeEncryptionLevel { get; set; }
    }

    public class ServerDefClass : ServerDef
    {
        public string Name { get; set; }
        public string LogicalName { get; set; }
        public string MachineDNSName { get; set; }
        public int Port { get; set; }
        public Protocols Protocol { get; set; }
        public string ServiceName { get; set; }
        public string BridgeSecurityPackage { get; set; }
        public string BridgeEncryptionAlgorithm { get; set; }
        public int BridgeEncryptionLevel { get; set; }
    }

    public interface LoginDef
    {
        string Name { get; set; }
        string DomainName { get; set; }
        string LoginName { get; set; }
        string Password { get; set; }
    }

    public class LoginDefClass : LoginDef
    {
        public string Name { get; set; }
        public string DomainName { get; set; }
        public string LoginName { get; set; }
        public string Password { get; set; }
    }

    public interface IApplicationNameContext
    {
        string ApplicationName { get; set; }
    }

    public interface ObjectFactoryMulti2
    {
        bool UseXMLInErrorInfo { get; set; }
        object CreateObjectByServer(string name, bool synchronous, ServerDef serverDef, string loginName, string password);
        object CreateObjectByLogicalNameAndLogins(string name, bool synchronous, SASOMI.IOMI omi, string logicalName,
            LoginDef omrLogin, LoginDef serverLogin, string options);
    }

    public class ObjectFactoryMulti2Class : ObjectFactoryMulti2, IApplicationNameContext
    {
        public bool UseXMLInErrorInfo { get; set; }
        public string ApplicationName { get; set; }

        /// <summary>
        /// Opens a workspace on the stand-in server at the definition's host and port. COM connects as
        /// the current user, as do the bridge with the Negotiate package (IWA) and a blank login (the
        /// server's own account); otherwise the login must be an account, or a one-time password, the
        /// metadata stand-in accepts.
        /// </summary>
        public object CreateObjectByServer(string name, bool synchronous, ServerDef serverDef, string loginName, string password)
        {
            GARRETRA.LocalWorkspaceServer server = FindServer(serverDef.MachineDNSName, serverDef.Protocol == Protocols.ProtocolCOM ? 0 : serverDef.Port);
            if (serverDef.Protocol == Protocols.ProtocolCOM || serverDef.BridgeSecurityPackage == "Negotiate" || string.IsNullOrEmpty(loginName))
                return server.CreateWorkspace(System.Environment.UserName);
            return server.CreateWorkspace(CheckLogin(loginName, password));
        }

        /// <summary>
        /// Opens a workspace on the server the metadata registers under the logical name. Without a
        /// server login the metadata login is used, and without that the current user (IWA).
        /// </summary>
        public object CreateObjectByLogicalNameAndLogins(string name, bool synchronous, SASOMI.IOMI omi, string logicalName,
            LoginDef omrLogin, LoginDef serverLogin, string options)
        {
            string host, authDomain;
            int port;
            if (omi == null || !omi.FindLogicalServer(logicalName, out host, out port, out authDomain))
                throw new COMException("No server is registered under the logical name " + logicalName, unchecked((int)0x80042003));
            GARRETRA.LocalWorkspaceServer server = FindServer(host, port);
            LoginDef login = (serverLogin != null && !string.IsNullOrEmpty(serverLogin.LoginName)) ? serverLogin : omrLogin;
            if (login == null || string.IsNullOrEmpty(login.LoginName))
                return server.CreateWorkspace(System.Environment.UserName);
            return server.CreateWorkspace(CheckLogin(login.LoginName, login.Password));
        }

        private static GARRETRA.LocalWorkspaceServer FindServer(string host, int port)
        {
            GARRETRA.LocalWorkspaceServer server = GARRETRA.LocalWorkspaceServer.Find(host, port);
            if (server == null)
                throw new COMException(string.Format(CultureInfo.InvariantCulture, "No workspace server at {0}:{1}", host, port), unchecked((int)0x800706BA));
            return server;
        }

        private static string CheckLogin(string user, string password)
        {
            if (string.IsNullOrEmpty(user) ||
                !(SASOMI.MetadataServer.CheckAccount(user, password) || SASOMI.MetadataServer.RedeemOneTimePassword(user, password)))
                throw new COMException("The login for " + user + " was refused.", unchecked((int)GARRETRA.LocalWorkspaceServer.E_LOGINFAILURE));
            return user;
        }
    }

    public interface ObjectKeeper
    {
        void AddObject(int id, string name, object obj);
        void RemoveObject(object obj);
    }

    /// <summary>
    /// Keeps the objects handed to it, process-wide, so that another component can find them.
    /// </summary>
    public class ObjectKeeperClass : ObjectKeeper
    {
        private static readonly List<object> s_Objects = new List<object>();

        public void AddObject(int id, string name, object obj)
        {
            lock (s_Objects)
                if (!s_Objects.Contains(obj))
                    s_Objects.Add(obj);
        }

        public void RemoveObject(object obj)
        {
            lock (s_Objects)
                s_Objects.Remove(obj);
        }

        /// <summary>
        /// The kept objects that match, for the OLE DB stand-in.
        /// </summary>
        public static T Find<T>(Predicate<T> match) where T : class
        {
            lock (s_Objects)
                foreach (object obj in s_Objects)
                {
                    T t = obj as T;
                    if (t != null && match(t))
                        return t;
                }
            return null;
        }
    }
}
