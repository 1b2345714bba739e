using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Xml.Linq;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Model;
using SASOMI;

namespace Tests
{
    /// <summary>
    /// A test repository in a temp folder, the metadata server stand-in started over it on a free
    /// port, and a DirectoryService signed in as User (unless asked not to). Extra elements passed in
    /// are added to the repository. Dispose signs out, stops the server and removes the folder.
    /// Servers (every Port is a free port): "Workspace Server" (logical name "Workspace Server -
    /// Logical", Cache, auth domain HostAuth, where ann has a stored login), "Prompt Server",
    /// "Fixed Server", "OTP Server", "IWA Server" (host and port, LoginMode as named).
    /// </summary>
    public sealed class DirectoryFixture : IDisposable
    {
        /// <summary>
        /// Host name of the metadata server and of every server in RepositoryXml.
        /// </summary>
        public const string Host = "localhost";
        /// <summary>
        /// These credentials match the User elements of RepositoryXml. Only the trusted user has
        /// Trusted set, and only User has a stored login, for the HostAuth domain of Workspace
        /// Server.
        /// </summary>
        public const string User = "ann", Password = "ann-pw";
        public const string OtherUser = "bob", OtherPassword = "bob-pw";
        public const string TrustUser = "trust", TrustPassword = "trust-pw";

        /// <summary>
        /// Every Server has an empty Port element for the constructor to fill. Some names repeat:
        /// two folders are named Projects under different parents, and two projects named Quarterly
        /// Analysis sit one under each of them. One folder has Type System, and the groups grant R
        /// or RW access to folders by ID.
        /// </summary>
        public const string RepositoryXml = @"<Repository Name='Foundation' Id='A5TEST01' DefaultServer='Workspace Server'>
  <User Name='ann' Password='ann-pw'><Login AuthDomain='HostAuth' Userid='ann' Password='ann-pw' /></User>
  <User Name='bob' Password='bob-pw' />
  <User Name='trust' Password='trust-pw' Trusted='true' />
  <Service Name='DAVService' URL='http://localhost/DAVService' />
  <Server><ID>A5TEST01.SV1</ID><Name>Workspace Server</Name><Description>Found by logical name</Description><LogicalName>Workspace Server - Logical</LogicalName><HostName>localhost</HostName><Port /><Protocol>IOM</Protocol><LoginMode>Cache</LoginMode><AuthDomain>HostAuth</AuthDomain></Server>
  <Server><ID>A5TEST01.SV2</ID><Name>Prompt Server</Name><HostName>localhost</HostName><Port /><Protocol>IOM</Protocol><LoginMode>Prompt</LoginMode></Server>
  <Server><ID>A5TEST01.SV3</ID><Name>Fixed Server</Name><HostName>localhost</HostName><Port /><Protocol>IOM</Protocol><LoginMode>Fixed</LoginMode></Server>
  <Server><ID>A5TEST01.SV4</ID><Name>OTP Server</Name><HostName>localhost</HostName><Port /><Protocol>IOM</Protocol><LoginMode>OTP</LoginMode></Server>
  <Server><ID>A5TEST01.SV5</ID><Name>IWA Server</Name><HostName>localhost</HostName><Port /><Protocol>IOM</Protocol><LoginMode>IWA</LoginMode></Server>
  <Library><ID>A5TEST01.LB1</ID><Name>Sample Data</Name><Description>Sample tables</Description><Server>Workspace Server</Server><Libref>sample</Libref><Engine>BASE</Engine><Path>data</Path><AssignMode>0</AssignMode></Library>
  <Library><ID>A5TEST01.LB2</ID><Name>Other Data</Name><Server>Prompt Server</Server><Libref>OTHER</Libref><Path>other</Path></Library>
  <OMFolder><ID>A5TEST01.FD1</ID><Name>Shared Data</Name><Description>Shared content</Description><CreateDate>10JAN2024:08:00:00</CreateDate><ModifyDate>10JAN2024:08:00:00</ModifyDate></OMFolder>
  <OMFolder><ID>A5TEST01.FD2</ID><ParentID>A5TEST01.FD1</ParentID><Name>Projects</Name><CreateDate>12JAN2024:09:15:00</CreateDate><ModifyDate>12JAN2024:09:15:00</ModifyDate></OMFolder>
  <OMFolder><ID>A5TEST01.FD3</ID><ParentID>A5TEST01.FD1</ParentID><Name>Data</Name><CreateDate>12JAN2024:09:20:00</CreateDate><ModifyDate>12JAN2024:09:20:00</ModifyDate></OMFolder>
  <OMFolder><ID>A5TEST01.FD4</ID><Name>Users</Name><CreateDate>10JAN2024:08:00:00</CreateDate><ModifyDate>10JAN2024:08:00:00</ModifyDate></OMFolder>
  <OMFolder><ID>A5TEST01.FD5</ID><ParentID>A5TEST01.FD4</ParentID><Name>Projects</Name><CreateDate>01JUN2024:10:00:00</CreateDate><ModifyDate>01JUN2024:10:00:00</ModifyDate></OMFolder>
  <OMFolder><ID>A5TEST01.FD6</ID><Name>System</Name><Type>System</Type><CreateDate>01JAN2024:00:00:00</CreateDate><ModifyDate>01JAN2024:00:00:00</ModifyDate></OMFolder>
  <EGProject><ID>A5TEST01.PR1</ID><ParentID>A5TEST01.FD2</ParentID><Name>Quarterly Analysis</Name><Description>Quarterly sales analysis</Description><CreateDate>15MAR2024:09:30:00</CreateDate><ModifyDate>20MAR2024:16:45:10</ModifyDate></EGProject>
  <EGProject><ID>A5TEST01.PR2</ID><ParentID>A5TEST01.FD5</ParentID><Name>Quarterly Analysis</Name><Description>Personal copy</Description><CreateDate>03JUL2024:12:00:00</CreateDate><ModifyDate>03JUL2024:12:00:00</ModifyDate></EGProject>
  <EGProject><ID>A5TEST01.PR3</ID><ParentID>A5TEST01.FD6</ParentID><Name>Quarterly Setup</Name><CreateDate>01JAN2024:00:00:00</CreateDate><ModifyDate>01JAN2024:00:00:00</ModifyDate></EGProject>
  <Report><ID>A5TEST01.RP1</ID><ParentID>A5TEST01.FD2</ParentID><Name>Sales Summary</Name><Description>Monthly sales by region</Description><CreateDate>02APR2024:11:00:00</CreateDate><ModifyDate>05APR2024:14:20:00</ModifyDate></Report>
  <StoredProcess><ID>A5TEST01.SP1</ID><ParentID>A5TEST01.FD2</ParentID><Name>Refresh Sales</Name><Description>Reloads the sales tables</Description><CreateDate>20FEB2024:07:45:00</CreateDate><ModifyDate>20FEB2024:07:45:00</ModifyDate></StoredProcess>
  <OMDataset><ID>A5TEST01.TB1</ID><ParentID>A5TEST01.FD3</ParentID><Name>CLASS</Name><Description>Students</Description><Library>Sample Data</Library><TableName>CLASS</TableName><CreateDate>12JAN2024:10:00:00</CreateDate><ModifyDate>12JAN2024:10:00:00</ModifyDate></OMDataset>
  <InformationMap><ID>A5TEST01.IM1</ID><ParentID>A5TEST01.FD3</ParentID><Name>Class Map</Name><Description>Business view</Description><DataType>Relational</DataType><CreateDate>13JAN2024:15:30:00</CreateDate><ModifyDate>13JAN2024:15:30:00</ModifyDate></InformationMap>
  <Group><ID>A5TEST01.GP1</ID><Name>Analysts</Name><Description>Build projects</Description><Access Object='A5TEST01.FD2'>RW</Access></Group>
  <Group><ID>A5TEST01.GP2</ID><Name>Viewers</Name><Access Object='A5TEST01.FD2'>R</Access><Access Object='A5TEST01.FD3'>R</Access></Group>
</Repository>";

        /// <summary>
        /// Signs in by default; passing false to the other constructor gives a service that has not
        /// logged in.
        /// </summary>
        public DirectoryFixture(params XElement[] extra) : this(true, extra)
        {
        }

        public DirectoryFixture(bool signIn, params XElement[] extra)
        {
            Folder = Path.Combine(Path.GetTempPath(), "DirectoryFixture-" + Guid.NewGuid().ToString("N"));
            System.IO.Directory.CreateDirectory(Folder);
            XElement repository = XElement.Parse(RepositoryXml);
            // Each empty Port gets its own free port, written with invariant culture so it is
            // plain digits.
            foreach (XElement port in repository.Elements("Server").Elements("Port"))
                port.Value = FreePort().ToString(CultureInfo.InvariantCulture);
            // Added after the ports are filled, so a Server passed in extra keeps the Port it
            // brings; with no extra elements nothing is added.
            repository.Add(extra);
            RepositoryPath = Path.Combine(Folder, "repository.xml");
            // Saved before the server starts, since the server is started over the file at this
            // path.
            repository.Save(RepositoryPath);
            // Kept as a string for Login, which takes the port as text, and parsed back to an int
            // for Start.
            Port = FreePort().ToString(CultureInfo.InvariantCulture);
            Server = MetadataServer.Start(Host, int.Parse(Port, CultureInfo.InvariantCulture), RepositoryPath);
            Service = new DirectoryService();
            if (signIn)
                Service.Login(Host, Port, User, Password);
        }

        public string Folder { get; private set; }
        public string RepositoryPath { get; private set; }
        public string Port { get; private set; }
        public MetadataServer Server { get; private set; }
        public DirectoryService Service { get; private set; }

        public Broker Broker
        {
            // Read through Service on each access rather than stored.
            get { return Service.Broker; }
        }

        /// <summary>The repository as the server last saved it.</summary>
        public XElement Saved
        {
            // Loads the file on every access, so each read sees the latest save and changes to the
            // returned element do not reach the file.
            get { return XElement.Load(RepositoryPath); }
        }

        /// <summary>
        /// Shared by all fixtures in the process and touched only under its own lock in FreePort.
        /// </summary>
        private static readonly HashSet<int> s_HandedOut = new HashSet<int>();

        /// <summary>
        /// A free port never handed out before in this process: a port is free again once its probe
        /// closes, and two servers of one fixture at the same port would share one stand-in.
        /// </summary>
        public static int FreePort()
        {
            lock (s_HandedOut)
                while (true)
                {
                    // Port 0 lets the system pick a free loopback port. The listener is stopped at
                    // once, and the port is kept only if the set has not seen it before; otherwise
                    // the loop probes again.
                    TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
                    listener.Start();
                    int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                    listener.Stop();
                    if (s_HandedOut.Add(port))
                        return port;
                }
        }

        public void Dispose()
        {
            // The service is disposed first, while the server it talks to is still running, and
            // then the server is stopped.
            Service.Dispose();
            Server.Stop();
            try
            {
                // An IOException while removing the folder is ignored, so leftover files do not
                // fail the test.
                System.IO.Directory.Delete(Folder, true);
            }
            catch (IOException)
            {
            }
        }
    }
}
