using System;
using System.Net;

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
    }

    public static class DavCollection
    {
        public static bool Exists(string url, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.Exists"); }
        public static void CreateCollectionInfo(string url, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.CreateCollectionInfo"); }
        public static void Delete(string url, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.Delete"); }
        public static void Move(string url, string newUrl, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.Move"); }
        public static string[] GetFiles(string url, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.GetFiles"); }
        public static string[] GetCollections(string url, DavContext context) { throw new NotImplementedException("issue 7: DavCollection.GetCollections"); }
    }

    public static class DavFile
    {
        public static bool Exists(string url, DavContext context) { throw new NotImplementedException("issue 7: DavFile.Exists"); }
        public static void Delete(string url, DavContext context) { throw new NotImplementedException("issue 7: DavFile.Delete"); }
        public static void Move(string url, string newUrl, DavContext context) { throw new NotImplementedException("issue 7: DavFile.Move"); }
        public static void CopyFileToDav(string localPath, string url, DavContext context) { throw new NotImplementedException("issue 7: DavFile.CopyFileToDav"); }
        public static void CopyFileToLocal(string url, string localPath, DavContext context) { throw new NotImplementedException("issue 7: DavFile.CopyFileToLocal"); }
    }
}
