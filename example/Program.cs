/*
 * Copies the example repository XML into a new temporary folder. It gives each Server element
 * there its own copy of the example server folder and starts a local workspace server on it, then
 * starts a metadata server on a free loopback port. The directory service hands each call's result
 * to ProxyCall, which only queues it in s_Arrived. Wait drains that queue on the main thread up to
 * the message for the call just made, so the calls run one after another. Search results come
 * instead through SearchResultsReady, which sets a ManualResetEvent once SearchComplete arrives.
 * The finally block stops every server and removes the work folder.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Xml.Linq;
using GARRETRA.EC.Directory;

namespace Example
{
    /// <summary>
    /// Does a host's part: starts the stand-in metadata and workspace servers over the example data,
    /// creates the directory service with a proxy call that prints what arrives, signs in, lists the
    /// workspace servers, a server's libraries and a library's datasets, reads the user library name
    /// and runs a search.
    /// </summary>
    internal static class Program
    {
        /// <summary>
        /// The queue between ProxyCall and Wait; a BlockingCollection lets Wait block with a
        /// timeout instead of polling.
        /// </summary>
        private static readonly BlockingCollection<string> s_Arrived = new BlockingCollection<string>();

        private static int Main()
        {
            string data = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data");
            // The "N" form of a GUID is 32 hex digits with no hyphens, so each run gets its own
            // folder, which the finally block deletes.
            string work = Path.Combine(Path.GetTempPath(), "DirectoryExample-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            string repository = Path.Combine(work, "repository.xml");
            // The metadata server is started on this copy, not on the file in the data folder.
            File.Copy(Path.Combine(data, "example-repository.xml"), repository);

            var workspaceServers = new System.Collections.Generic.List<GARRETRA.LocalWorkspaceServer>();
            // Name names the server's folder under work, and HostName and Port say where it
            // listens; Port must parse as an invariant-culture integer.
            foreach (XElement server in XElement.Load(repository).Elements("Server"))
            {
                string root = Path.Combine(work, (string)server.Element("Name"));
                // Each server gets its own copy of the same example folder, so what one server
                // changes does not show on another.
                CopyFolder(Path.Combine(data, "example-server"), root);
                workspaceServers.Add(GARRETRA.LocalWorkspaceServer.Start((string)server.Element("HostName"),
                    int.Parse((string)server.Element("Port"), CultureInfo.InvariantCulture), root));
            }
            int port = FreePort();
            SASOMI.MetadataServer metadata = SASOMI.MetadataServer.Start("localhost", port, repository);
            try
            {
                // ProxyCall is where the service sends each call's result; the event starts unset,
                // so WaitOne blocks until the last search batch arrives.
                using (var directory = new DirectoryService(ProxyCall))
                using (var searched = new ManualResetEvent(false))
                {
                    // This can run several times for one search; each batch is printed, and only
                    // the batch flagged SearchComplete releases the main thread.
                    directory.SearchResultsReady += (sender, e) =>
                    {
                        foreach (GARRETRA.EC.Directory.Model.Base found in e.Results)
                            Console.WriteLine("Search found: {0} ({1})", found.Name, found.Description);
                        if (e.SearchComplete)
                            searched.Set();
                    };

                    // Each call is followed by Wait for its own method name, so the next call
                    // starts only after that result has been printed or 60 seconds pass with
                    // nothing.
                    directory.Login("localhost", port.ToString(CultureInfo.InvariantCulture), "ann", "ann-pw");
                    Wait("Login");
                    directory.GetWorkspaceServers();
                    Wait("GetWorkspaceServers");
                    directory.GetLibraries("Workspace Server");
                    Wait("GetLibraries");
                    directory.GetDatasets("Workspace Server", "Sample Data");
                    Wait("GetDatasets");
                    directory.GetUserLibraryName("Workspace Server");
                    Wait("GetUserLibraryName");
                    // The XML gives the search text, asks for descriptions to be searched too, and
                    // lists the model types to search; matches arrive through SearchResultsReady,
                    // not the queue.
                    directory.Search("<Search SearchName='sales' IncludeDescription='True'><Types>" +
                        "<Type>GARRETRA.EC.Directory.Model.EGProject</Type><Type>GARRETRA.EC.Directory.Model.Report</Type>" +
                        "<Type>GARRETRA.EC.Directory.Model.StoredProcess</Type></Types></Search>", false);
                    Console.WriteLine(searched.WaitOne(TimeSpan.FromSeconds(60)) ? "Search complete." : "The search did not complete.");
                }
            }
            finally
            {
                metadata.Stop();
                foreach (GARRETRA.LocalWorkspaceServer server in workspaceServers)
                    server.Stop();
                // An IOException while deleting is ignored, so the folder may remain.
                try { Directory.Delete(work, true); } catch (IOException) { }
            }
            return 0;
        }

        /// <summary>
        /// Only the message is kept; hostError is ignored.
        /// </summary>
        private static void ProxyCall(string message, Action<string> hostError)
        {
            s_Arrived.Add(message);
        }

        /// <summary>Prints what arrives until the result of the named call.</summary>
        private static void Wait(string method)
        {
            string message;
            // TryTake returns false after 60 seconds with no message; the time starts again after
            // each message taken.
            while (s_Arrived.TryTake(out message, TimeSpan.FromSeconds(60)))
            {
                Console.WriteLine(message);
                // Every message must be XML, or Parse throws; a message with no method attribute
                // casts to null and never matches, so it is printed and dropped.
                if ((string)XElement.Parse(message).Attribute("method") == method)
                    return;
            }
            Console.WriteLine("No result of {0} arrived.", method);
        }

        private static void CopyFolder(string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            foreach (string folder in Directory.GetDirectories(from))
                CopyFolder(folder, Path.Combine(to, Path.GetFileName(folder)));
        }

        /// <summary>
        /// Port 0 lets the operating system choose an unused loopback port; Stop frees it again for
        /// the metadata server.
        /// </summary>
        private static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }
    }
}
