using System;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using SASOMI;

namespace Tests
{
    /// <summary>
    /// A content store for Directory.ContentService = service, its settings pointed at it until
    /// disposed. Content of an sbip is the file Root + sbip for every service: File keeps it in a
    /// temp folder, DAV in the document root of lighttpd with mod_webdav (loopback, free port; Url
    /// is the content root), WIP in the folder of the WIP DAV service stand-in, which Register
    /// makes the metadata server's "DAVService". "None" points the setting only.
    /// </summary>
    public sealed class ContentStore : IDisposable
    {
        private readonly string m_Folder;
        private readonly IDisposable m_Settings;
        private readonly Process m_Lighttpd;
        private readonly WIP.DAVService m_Wip;

        public ContentStore(string service)
        {
            m_Folder = Path.Combine(Path.GetTempPath(), "ContentStore-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(m_Folder, "root", "content");
            Directory.CreateDirectory(Root);
            int port = DirectoryFixture.FreePort();
            switch (service)
            {
                case "DAV":
                    string config = Path.Combine(m_Folder, "lighttpd.conf");
                    File.WriteAllText(config, string.Join("\n",
                        "server.document-root = \"" + Path.Combine(m_Folder, "root") + "\"",
                        "server.port = " + port,
                        "server.bind = \"127.0.0.1\"",
                        "server.errorlog = \"" + Path.Combine(m_Folder, "error.log") + "\"",
                        "server.modules += (\"mod_webdav\")",
                        "webdav.activate = \"enable\"",
                        "webdav.is-readonly = \"disable\"", ""));
                    m_Lighttpd = Process.Start(new ProcessStartInfo("/usr/sbin/lighttpd", "-D -f \"" + config + "\"") { UseShellExecute = false });
                    Url = "http://127.0.0.1:" + port + "/content";
                    for (int i = 0; ; i++)
                    {
                        try { using (new TcpClient("127.0.0.1", port)) break; }
                        catch (SocketException) when (i < 100) { Thread.Sleep(50); }
                    }
                    m_Settings = TestSettings.Point("Directory.ContentService", service, "Directory.DAVURI", Url);
                    break;
                case "WIP":
                    m_Wip = new WIP.DAVService(Root, port);
                    Url = m_Wip.Url;
                    m_Settings = TestSettings.Point("Directory.ContentService", service);
                    break;
                default:
                    m_Settings = TestSettings.Point("Directory.ContentService", service, "Directory.FileURI", Root);
                    break;
            }
        }

        public string Root { get; }
        public string Url { get; }

        /// <summary>The local file or folder that holds an sbip's content.</summary>
        public string this[string sbip]
        {
            get { return Root + sbip.TrimEnd('/'); }
        }

        public void Register(MetadataServer server)
        {
            if (m_Wip != null)
                server.RegisterService("DAVService", Url);
        }

        public void Dispose()
        {
            m_Settings.Dispose();
            m_Wip?.Dispose();
            if (m_Lighttpd != null)
            {
                m_Lighttpd.Kill();
                m_Lighttpd.WaitForExit();
            }
            Directory.Delete(m_Folder, true);
        }
    }
}
