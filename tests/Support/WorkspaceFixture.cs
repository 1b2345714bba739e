using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GARRETRA;
using GARRETRA.EC.Directory.Model;

namespace Tests
{
    /// <summary>
    /// A signed-in DirectoryFixture plus a workspace server stand-in for each of its servers (at the
    /// server's host and port; "local" at localhost:0), each over its own folder under Root.
    /// Dispose signs out, stops the servers and removes the folders.
    /// </summary>
    public sealed class WorkspaceFixture : IDisposable
    {
        private readonly Dictionary<string, LocalWorkspaceServer> m_Servers = new Dictionary<string, LocalWorkspaceServer>();

        public WorkspaceFixture(params XElement[] extra)
        {
            Directory = new DirectoryFixture(extra);
            Root = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "WorkspaceFixture-" + Guid.NewGuid().ToString("N"));
            foreach (XElement server in Directory.Saved.Elements("Server"))
                Start((string)server.Element("Name"), (string)server.Element("HostName"),
                    int.Parse((string)server.Element("Port"), CultureInfo.InvariantCulture));
            Start("local", "localhost", 0);
        }

        public DirectoryFixture Directory { get; private set; }
        public string Root { get; private set; }

        public Broker Broker
        {
            get { return Directory.Broker; }
        }

        /// <summary>The model's server of that name.</summary>
        public Server this[string name]
        {
            get { return (Server)Broker.Root.Servers[name]; }
        }

        /// <summary>The stand-in behind the server of that name.</summary>
        public LocalWorkspaceServer StandIn(string name)
        {
            return m_Servers[name];
        }

        private void Start(string name, string host, int port)
        {
            m_Servers[name] = LocalWorkspaceServer.Start(host, port, System.IO.Path.Combine(Root, name));
        }

        public void Dispose()
        {
            Directory.Dispose();
            foreach (LocalWorkspaceServer server in m_Servers.Values)
                server.Stop();
            try
            {
                System.IO.Directory.Delete(Root, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
