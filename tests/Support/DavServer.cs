using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Tests.Support
{
    /// <summary>
    /// lighttpd with mod_webdav on loopback and a free port, serving a temp folder; Url is the
    /// content root (an empty collection "content"). Dispose stops it and removes the folder.
    /// </summary>
    public sealed class DavServer : IDisposable
    {
        private readonly Process m_Process;

        public DavServer()
        {
            Folder = Path.Combine(Path.GetTempPath(), "dav-" + Guid.NewGuid().ToString("N"));
            Root = Path.Combine(Folder, "root", "content");
            Directory.CreateDirectory(Root);
            int port = FreePort();
            string config = Path.Combine(Folder, "lighttpd.conf");
            File.WriteAllText(config, string.Join("\n",
                "server.document-root = \"" + Path.Combine(Folder, "root") + "\"",
                "server.port = " + port,
                "server.bind = \"127.0.0.1\"",
                "server.errorlog = \"" + Path.Combine(Folder, "error.log") + "\"",
                "server.modules += (\"mod_webdav\")",
                "webdav.activate = \"enable\"",
                "webdav.is-readonly = \"disable\"", ""));
            m_Process = Process.Start(new ProcessStartInfo("/usr/sbin/lighttpd", "-D -f \"" + config + "\"") { UseShellExecute = false });
            Url = "http://127.0.0.1:" + port + "/content";
            for (int i = 0; ; i++)
            {
                try { using (new TcpClient("127.0.0.1", port)) break; }
                catch (SocketException) when (i < 100) { Thread.Sleep(50); }
            }
        }

        public string Folder { get; }
        public string Root { get; }
        public string Url { get; }

        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            if (!m_Process.HasExited)
                m_Process.Kill();
            m_Process.WaitForExit();
            Directory.Delete(Folder, true);
        }
    }
}
