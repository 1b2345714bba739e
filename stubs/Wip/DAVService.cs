// Stand-in for the web content (WIP) DAV service: a loopback SOAP service (document/literal,
// operations folderExists, itemExists, createItem, updateItem, getItem, renameFolder, renameItem,
// deleteFolder, deleteItem) that keeps the content of SBIP paths in a folder of this machine.
// An item "/A/B/name(Type)" is the file A/B/name(Type) under that folder; a failure is a SOAP fault.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;

namespace WIP
{
    public class DAVService : IDisposable
    {
        public const string Namespace = "urn:GARRETRA:WIP:DAVService";
        private const string c_Soap = "http://schemas.xmlsoap.org/soap/envelope/";

        private readonly string m_Root;
        private readonly HttpListener m_Listener = new HttpListener();
        private readonly Thread m_Thread;

        /// <summary>
        /// Starts answering at http://127.0.0.1:port/DAVService/ (Url; also by the name localhost) over the given folder.
        /// </summary>
        public DAVService(string rootFolder, int port)
        {
            m_Root = Path.GetFullPath(rootFolder);
            Url = string.Format("http://127.0.0.1:{0}/DAVService/", port);
            m_Listener.Prefixes.Add(Url);
            m_Listener.Prefixes.Add(Url.Replace("127.0.0.1", "localhost"));
            m_Listener.Start();
            m_Thread = new Thread(Serve) { IsBackground = true };
            m_Thread.Start();
        }

        public string Url { get; private set; }

        public void Dispose()
        {
            m_Listener.Close();
        }

        private void Serve()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = m_Listener.GetContext();
                }
                catch (Exception)
                {
                    return; // closed
                }
                Answer(context);
            }
        }

        private void Answer(HttpListenerContext context)
        {
            string body;
            try
            {
                XmlDocument request = new XmlDocument();
                request.Load(context.Request.InputStream);
                XmlNamespaceManager ns = new XmlNamespaceManager(request.NameTable);
                ns.AddNamespace("s", c_Soap);
                XmlElement call = (XmlElement)request.SelectSingleNode("/s:Envelope/s:Body/*", ns);
                string result = Run(call.LocalName, Arg(call, "path"), call);
                body = "<" + call.LocalName + "Response xmlns=\"" + Namespace + "\">" +
                    (result == null ? "" : "<" + call.LocalName + "Result>" + result + "</" + call.LocalName + "Result>") +
                    "</" + call.LocalName + "Response>";
                context.Response.StatusCode = 200;
            }
            catch (Exception ex)
            {
                body = "<s:Fault><faultcode>s:Server</faultcode><faultstring>" + System.Security.SecurityElement.Escape(ex.Message) + "</faultstring><detail/></s:Fault>";
                context.Response.StatusCode = 500;
            }
            byte[] bytes = Encoding.UTF8.GetBytes("<?xml version=\"1.0\" encoding=\"utf-8\"?><s:Envelope xmlns:s=\"" + c_Soap + "\"><s:Body>" + body + "</s:Body></s:Envelope>");
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        /// <summary>
        /// Runs one operation; returns the result element's text, or null for an operation without one.
        /// </summary>
        private string Run(string operation, string path, XmlElement call)
        {
            string local = Local(path);
            switch (operation)
            {
                case "folderExists":
                    return Directory.Exists(local) ? "true" : "false";
                case "itemExists":
                    return File.Exists(local) ? "true" : "false";
                case "createItem":
                    if (File.Exists(local))
                        throw new IOException("Item already exists: " + path);
                    Directory.CreateDirectory(Path.GetDirectoryName(local));
                    File.WriteAllBytes(local, Convert.FromBase64String(Arg(call, "contents")));
                    return null;
                case "updateItem":
                    if (!File.Exists(local))
                        throw new FileNotFoundException("No item at " + path);
                    File.WriteAllBytes(local, Convert.FromBase64String(Arg(call, "contents")));
                    return null;
                case "getItem":
                    if (!File.Exists(local))
                        throw new FileNotFoundException("No item at " + path);
                    return Convert.ToBase64String(File.ReadAllBytes(local));
                case "renameFolder":
                    Directory.Move(local, Path.Combine(Path.GetDirectoryName(local), Arg(call, "newName")));
                    return null;
                case "renameItem":
                    // The item keeps its public type: "old(Report)" renamed "new" is "new(Report)".
                    string name = Path.GetFileName(local);
                    int type = name.LastIndexOf('(');
                    File.Move(local, Path.Combine(Path.GetDirectoryName(local), Arg(call, "newName") + (type < 0 ? "" : name.Substring(type))));
                    return null;
                case "deleteFolder":
                    Directory.Delete(local, true);
                    return null;
                case "deleteItem":
                    File.Delete(local);
                    return null;
                default:
                    throw new NotSupportedException("Unknown operation " + operation);
            }
        }

        /// <summary>
        /// The local path of an SBIP path; a path that would leave the root folder is refused.
        /// </summary>
        private string Local(string path)
        {
            string local = Path.GetFullPath(Path.Combine(m_Root, path.Trim('/')));
            if (!local.StartsWith(m_Root, StringComparison.Ordinal))
                throw new ArgumentException("Path outside the content root: " + path);
            return local.TrimEnd(Path.DirectorySeparatorChar);
        }

        private static string Arg(XmlElement call, string name)
        {
            foreach (XmlNode node in call.ChildNodes)
            {
                if (node.LocalName == name)
                    return node.InnerText;
            }
            throw new ArgumentException("Missing argument " + name);
        }
    }
}
