using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Xml;
using log4net;

namespace GARRETRA.EC.Utilities.WebDAV
{
    /// <summary>
    /// The credentials a WebDAV call is made with.
    /// </summary>
    public class DavContext
    {
        public DavContext(NetworkCredential credential)
        {
            Credential = credential;
        }

        public NetworkCredential Credential { get; private set; }

        /// <summary>
        /// Sends one WebDAV request with this context's credentials; a body, when given, goes as
        /// text/xml. A status outside 2xx throws WebException.
        /// </summary>
        internal HttpWebResponse Send(string method, string url, string depth, string destination, string body)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = method;
            request.Credentials = Credential;
            request.AllowAutoRedirect = false;
            if (depth != null)
                request.Headers["Depth"] = depth;
            if (destination != null)
                request.Headers["Destination"] = new Uri(destination).AbsoluteUri;
            if (body != null)
            {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "text/xml; charset=utf-8";
                request.ContentLength = bytes.Length;
                using (Stream stream = request.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }
            s_Logger.DebugFormat("{0} {1}", method, url);
            return (HttpWebResponse)request.GetResponse();
        }

        /// <summary>
        /// Runs a request that returns no content and closes its response.
        /// </summary>
        internal void Run(string method, string url, string destination)
        {
            using (Send(method, url, null, destination, null))
            {
            }
        }

        private const string c_PropfindBody =
            "<?xml version=\"1.0\" encoding=\"utf-8\"?><D:propfind xmlns:D=\"DAV:\"><D:prop><D:resourcetype/></D:prop></D:propfind>";

        /// <summary>
        /// PROPFIND of a resource (depth 0) or of a collection and its members (depth 1): the URL of
        /// each resource answered, with whether it is a collection. Null when the resource does not exist.
        /// </summary>
        internal List<KeyValuePair<string, bool>> Propfind(string url, string depth)
        {
            XmlDocument doc = new XmlDocument();
            try
            {
                using (HttpWebResponse response = Send("PROPFIND", url, depth, null, c_PropfindBody))
                using (Stream stream = response.GetResponseStream())
                    doc.Load(stream);
            }
            catch (WebException ex)
            {
                HttpWebResponse response = ex.Response as HttpWebResponse;
                if (response != null && response.StatusCode == HttpStatusCode.NotFound)
                {
                    response.Close();
                    return null;
                }
                throw;
            }

            XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("D", "DAV:");
            Uri requestUri = new Uri(url);
            var resources = new List<KeyValuePair<string, bool>>();
            foreach (XmlNode node in doc.SelectNodes("/D:multistatus/D:response", ns))
            {
                Uri href = new Uri(requestUri, node.SelectSingleNode("D:href", ns).InnerText);
                string resourceUrl = Unescaped(href);
                bool isCollection = node.SelectSingleNode("D:propstat/D:prop/D:resourcetype/D:collection", ns) != null;
                resources.Add(new KeyValuePair<string, bool>(resourceUrl, isCollection));
            }
            return resources;
        }

        /// <summary>
        /// The members of a collection, without the collection itself, that are (or are not) collections.
        /// </summary>
        internal string[] Members(string url, bool collections)
        {
            List<KeyValuePair<string, bool>> resources = Propfind(url, "1");
            if (resources == null)
                throw new DirectoryNotFoundException(string.Format(CultureInfo.InvariantCulture, "DAV collection {0} does not exist", url));

            string self = Unescaped(new Uri(url)).TrimEnd('/');
            List<string> members = new List<string>();
            foreach (KeyValuePair<string, bool> resource in resources)
            {
                if (resource.Value == collections && resource.Key.TrimEnd('/') != self)
                    members.Add(resource.Key);
            }
            return members.ToArray();
        }

        /// <summary>
        /// A URL with its path unescaped, in the form the callers build request URLs.
        /// </summary>
        private static string Unescaped(Uri uri)
        {
            return uri.GetLeftPart(UriPartial.Authority) + Uri.UnescapeDataString(uri.AbsolutePath);
        }

        /// <summary>
        /// Whether the resource exists and is (or is not) a collection.
        /// </summary>
        internal bool Exists(string url, bool collection)
        {
            List<KeyValuePair<string, bool>> resources = Propfind(url, "0");
            return resources != null && resources.Count > 0 && resources[0].Value == collection;
        }

        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
    }

    /// <summary>
    /// WebDAV collections (folders) addressed by URL.
    /// </summary>
    public static class DavCollection
    {
        public static bool Exists(string url, DavContext context)
        {
            return context.Exists(url, true);
        }

        public static void CreateCollectionInfo(string url, DavContext context)
        {
            context.Run("MKCOL", url, null);
        }

        public static void Delete(string url, DavContext context)
        {
            context.Run("DELETE", url, null);
        }

        /// <summary>
        /// The source is sent with a trailing slash, which servers ask of a collection they move.
        /// </summary>
        public static void Move(string url, string newUrl, DavContext context)
        {
            context.Run("MOVE", url.EndsWith("/", StringComparison.Ordinal) ? url : url + "/", newUrl);
        }

        /// <summary>
        /// The URLs of the files directly in the collection.
        /// </summary>
        public static string[] GetFiles(string url, DavContext context)
        {
            return context.Members(url, false);
        }

        /// <summary>
        /// The URLs of the collections directly in the collection.
        /// </summary>
        public static string[] GetCollections(string url, DavContext context)
        {
            return context.Members(url, true);
        }
    }

    /// <summary>
    /// WebDAV files addressed by URL.
    /// </summary>
    public static class DavFile
    {
        public static bool Exists(string url, DavContext context)
        {
            return context.Exists(url, false);
        }

        public static void Delete(string url, DavContext context)
        {
            context.Run("DELETE", url, null);
        }

        public static void Move(string url, string newUrl, DavContext context)
        {
            context.Run("MOVE", url, newUrl);
        }

        /// <summary>
        /// PUTs the local file's bytes at the URL, replacing what is there.
        /// </summary>
        public static void CopyFileToDav(string localPath, string url, DavContext context)
        {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(url);
            request.Method = "PUT";
            request.Credentials = context.Credential;
            using (FileStream file = System.IO.File.OpenRead(localPath))
            {
                request.ContentLength = file.Length;
                using (Stream stream = request.GetRequestStream())
                    file.CopyTo(stream);
            }
            using (request.GetResponse())
            {
            }
        }

        /// <summary>
        /// GETs the URL's content into the local file, replacing it.
        /// </summary>
        public static void CopyFileToLocal(string url, string localPath, DavContext context)
        {
            using (HttpWebResponse response = context.Send("GET", url, null, null, null))
            using (Stream stream = response.GetResponseStream())
            using (FileStream file = System.IO.File.Create(localPath))
                stream.CopyTo(file);
        }
    }
}
