/*
 * Tests a directory service and its broker against a fixture that serves metadata over a port and
 * keeps the objects it saves as XML. The tests cover sign-in and sign-out, server and library
 * lists, folders and their contents, search, object lookup, access lists, action lockdown, stored
 * logins and service lookup. Each test builds its own DirectoryFixture in a using block, so its
 * connection is torn down at the end. Most fixtures start signed in; those given false as their
 * first argument leave sign-in to the test. Tests that touch Action's static state clear it before
 * and after, because that state outlives any one fixture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Linq;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Directory.WebServices;
using Xunit;
using Action = GARRETRA.EC.Directory.Model.Action;
using File = System.IO.File;

namespace Tests
{
    public class MetadataTests
    {
        /// <summary>
        /// Walks a folder path from the broker root: the first name indexes the root's folder
        /// collection and each later name indexes the previous folder's children, so ("Shared
        /// Data", "Projects") yields Root.OMFolders["Shared Data"].OMFolders["Projects"]. An empty
        /// path throws IndexOutOfRangeException at path[0].
        /// </summary>
        private static OMFolder Folder(Broker broker, params string[] path)
        {
            OMFolder folder = (OMFolder)broker.Root.OMFolders[path[0]];
            foreach (string name in path.Skip(1))
                folder = (OMFolder)folder.OMFolders[name];
            return folder;
        }

        /// <summary>
        /// A new collection is built on every call, so tests call this again after a refresh rather
        /// than keeping an earlier one.
        /// </summary>
        private static Collection MetadataLibraries(Broker broker, string server)
        {
            // The metadata side of Server.Libraries, as Server.PopulateLibraries builds it.
            return new Collection("temp", typeof(Library), Base.eOrigin.Metadata, (Server)broker.Root.Servers[server],
                Base.eNodeType.Branch, true, false);
        }

        /// <summary>
        /// Finds the saved element of the given element name whose Name child matches. It returns
        /// null when there is none, which is how the tests show that a delete reached the saved
        /// store. It throws InvalidOperationException if two elements match.
        /// </summary>
        private static XElement SavedObject(DirectoryFixture fx, string type, string name)
        {
            return fx.Saved.Elements(type).SingleOrDefault(e => (string)e.Element("Name") == name);
        }

        /// <summary>
        /// Login returns the signed-in user name, and GetConnectionProperties reports the session
        /// as XML with one element per property.
        /// </summary>
        [Fact]
        public void LoginShowsConnectionPropertiesAndDisposeSignsOut()
        {
            using (var fx = new DirectoryFixture(false))
            {
                Assert.Equal("ann", fx.Service.Login(DirectoryFixture.Host, fx.Port, DirectoryFixture.User, DirectoryFixture.Password));
                Assert.True(fx.Service.IsConnected);
                Assert.Equal("ann", fx.Service.UserName);

                XElement props = XElement.Parse(fx.Service.GetConnectionProperties());
                Assert.Equal("True", (string)props.Element("IsConnected"));
                Assert.Equal("localhost", (string)props.Element("HostName"));
                Assert.Equal(fx.Port, (string)props.Element("Port"));
                Assert.Equal("ann", (string)props.Element("UserID"));
                Assert.Equal("ann", (string)props.Element("UserName"));
                Assert.Equal("Workspace Server", (string)props.Element("DefaultServer"));
                Assert.Equal("ONLINE", (string)props.Element("ServerState"));
                Assert.Equal("Foundation", (string)props.Element("Repository"));

                // The provider is captured before Dispose because, once signed out, the service's
                // Broker property throws (see the refused-login test), so the provider could no
                // longer be reached through it.
                OMSProvider provider = fx.Broker.OMSProvider;
                fx.Service.Dispose();
                Assert.False(provider.IsConnected);
            }
        }

        /// <summary>
        /// The first two rows are a wrong password and an unknown user, both refused as
        /// authentication errors. The third uses the right account on port "1" instead of the
        /// fixture's port and is refused as a connection error.
        /// </summary>
        [Theory]
        [InlineData("ann", "wrong", null, eErrorCode.Authentication)]
        [InlineData("nobody", "ann-pw", null, eErrorCode.Authentication)]
        [InlineData("ann", "ann-pw", "1", eErrorCode.Connection)]
        public void LoginRefusedLeavesServiceUnconnected(string user, string password, string port, eErrorCode code)
        {
            using (var fx = new DirectoryFixture(false))
            {
                // A null port in the data means the fixture's own port, so only the third row
                // changes it.
                var ex = Assert.Throws<SDSException>(() => fx.Service.Login(DirectoryFixture.Host, port ?? fx.Port, user, password));
                Assert.Equal(code, ex.ErrorCode);
                Assert.False(fx.Service.IsConnected);
                Assert.Equal("False", (string)XElement.Parse(fx.Service.GetConnectionProperties()).Element("IsConnected"));
                // With no connection the service has no broker to hand out, and asking for one
                // throws.
                Assert.Throws<InvalidOperationException>(() => fx.Service.Broker);
            }
        }

        /// <summary>
        /// LoginAs returns the acted-for user: UserID keeps the trusted account that signed in,
        /// while UserName is the user it acts for.
        /// </summary>
        [Fact]
        public void LoginAsTrustedUserActsAsOtherUser()
        {
            using (var fx = new DirectoryFixture(false))
            {
                Assert.Equal("bob", fx.Service.LoginAs("bob", DirectoryFixture.Host, fx.Port, DirectoryFixture.TrustUser, DirectoryFixture.TrustPassword));
                XElement props = XElement.Parse(fx.Service.GetConnectionProperties());
                Assert.Equal("trust", (string)props.Element("UserID"));
                Assert.Equal("bob", (string)props.Element("UserName"));
                // The stored logins are bob's: he has none, ann has one.
                Assert.Null(fx.Broker.AuthenticationManager.GetLogin("HostAuth"));
            }
        }

        /// <summary>
        /// The first row has an ordinary account trying to act for another user; the second has the
        /// trusted account acting for a user that does not exist. Both are refused as
        /// authentication errors and leave the service unconnected.
        /// </summary>
        [Theory]
        [InlineData("bob", "ann", "ann-pw")]
        [InlineData("nobody", "trust", "trust-pw")]
        public void LoginAsIsRefusedToUntrustedOrUnknown(string user, string trustUser, string trustPassword)
        {
            using (var fx = new DirectoryFixture(false))
            {
                var ex = Assert.Throws<SDSException>(() => fx.Service.LoginAs(user, DirectoryFixture.Host, fx.Port, trustUser, trustPassword));
                Assert.Equal(eErrorCode.Authentication, ex.ErrorCode);
                Assert.False(fx.Service.IsConnected);
            }
        }

        [Fact]
        public void LoginWithProvider()
        {
            using (var fx = new DirectoryFixture(false))
            {
                // The caller builds the provider itself with the second account's credentials.
                var provider = new OMSProvider(DirectoryFixture.Host, fx.Port, DirectoryFixture.OtherUser, DirectoryFixture.OtherPassword, null);
                // LoginWith adopts the given provider: the broker holds that same instance, and
                // disposing the service disconnects it even though the test created it.
                Assert.Equal("bob", fx.Service.LoginWith(provider));
                Assert.True(provider.IsConnected);
                Assert.Same(provider, fx.Broker.OMSProvider);
                fx.Service.Dispose();
                Assert.False(provider.IsConnected);
            }
        }

        [Fact]
        public void WorkspaceServersListMetadataServersAndLocal()
        {
            using (var fx = new DirectoryFixture())
            {
                // Keyed by name, so two servers with the same name would make ToDictionary throw
                // ArgumentException.
                var servers = fx.Service.GetWorkspaceServers().ToDictionary(s => s.Name, s => s.HostName);
                // The names are sorted before comparing because the returned order is not
                // asserted. OrdinalIgnoreCase puts "local" between "IWA Server" and "OTP Server",
                // since I < l < O once case is ignored.
                Assert.Equal(new[] { "Fixed Server", "IWA Server", "local", "OTP Server", "Prompt Server", "Workspace Server" },
                    servers.Keys.OrderBy(n => n, StringComparer.OrdinalIgnoreCase));
                Assert.All(servers.Values, h => Assert.Equal("localhost", h));
                // The metadata-defined server carries a logical name and uses the cache login
                // mode.
                Server logical = (Server)fx.Broker.Root.Servers["Workspace Server"];
                Assert.Equal("Workspace Server - Logical", logical.LogicalName);
                Assert.Equal(Connectable.eLoginMode.Cache, logical.LoginMode);
            }
        }

        [Fact]
        public void LibrariesInMetadataLoadSaveAndDelete()
        {
            using (var fx = new DirectoryFixture())
            {
                // Libraries are indexed by name; Libref, Path and Engine come from the metadata
                // definition.
                Library sample = (Library)MetadataLibraries(fx.Broker, "Workspace Server")["Sample Data"];
                Assert.Equal("SAMPLE", sample.Libref);
                Assert.Equal("data", sample.Path);
                Assert.Equal("BASE", sample.Engine);
                Assert.Equal(1, MetadataLibraries(fx.Broker, "Prompt Server").Count);

                // One existing library is changed and one new library is created. ServerName ties
                // the new library to the Workspace Server so that it shows up in that server's
                // collection.
                sample.Description = "Changed";
                sample.Update();
                Library added = (Library)fx.Broker.NewObject(typeof(Library));
                added.Name = "New Data";
                added.Libref = "NEWDATA";
                added.Path = "new";
                added.ServerName = "Workspace Server";
                added.Update();

                // The broker is refreshed and the collection rebuilt, so the asserts below read
                // the libraries back rather than the in-memory objects that were changed.
                fx.Broker.Refresh();
                Collection libraries = MetadataLibraries(fx.Broker, "Workspace Server");
                Assert.Equal("Changed", ((Library)libraries["Sample Data"]).Description);
                Library reread = (Library)libraries["New Data"];
                Assert.Equal("NEWDATA", reread.Libref);
                // The saved library has been given an ID, which was not set when it was created.
                Assert.NotNull(reread.ID);
                Assert.Equal("Changed", (string)SavedObject(fx, "Library", "Sample Data").Element("Description"));

                fx.Broker.DeleteObject(reread);
                fx.Broker.Refresh();
                Assert.False(MetadataLibraries(fx.Broker, "Workspace Server").Contains("New Data"));
                Assert.Null(SavedObject(fx, "Library", "New Data"));
                // The library object still exists in memory after its delete, so deleting it a
                // second time reports the metadata as missing instead of succeeding silently.
                var ex = Assert.Throws<MetadataException>(() => fx.Broker.DeleteObject(reread));
                Assert.Equal(eErrorCode.MetadataMissing, ex.ErrorCode);
            }
        }

        [Fact]
        public void FoldersAndTheirObjectsLoad()
        {
            // The extra XElement given to the fixture adds a cube whose ParentID is the Data
            // folder's ID, as the cube lookup on that folder below shows.
            using (var fx = new DirectoryFixture(new XElement("OMCube", new XElement("ID", "A5TEST01.CB1"),
                new XElement("ParentID", "A5TEST01.FD3"), new XElement("Name", "Sales"), new XElement("Schema", "SalesSchema"))))
            {
                // The root folders come back in this order.
                Assert.Equal(new[] { "Shared Data", "System", "Users" }, fx.Broker.Root.OMFolders.Select(f => f.Name));
                OMFolder shared = Folder(fx.Broker, "Shared Data");
                Assert.Equal("Shared content", shared.Description);
                Assert.Equal("/Shared Data", shared.Path);
                Assert.Equal(OMFolder.eType.System, Folder(fx.Broker, "System").Type);

                OMFolder projects = Folder(fx.Broker, "Shared Data", "Projects");
                var project = (EGProject)projects.EGProjects["Quarterly Analysis"];
                Assert.Equal("Quarterly sales analysis", project.Description);
                Assert.Equal(new DateTime(2024, 3, 15, 9, 30, 0), project.Created);
                Assert.Equal(new DateTime(2024, 3, 20, 16, 45, 10), project.LastModified);
                // SBIP joins the folder path, the project name and the "(Project.EG)" suffix.
                Assert.Equal("/Shared Data/Projects/Quarterly Analysis(Project.EG)", project.SBIP);
                Assert.Equal("Monthly sales by region", ((Report)projects.Reports["Sales Summary"]).Description);
                Assert.Equal("StoredProcess", ((OMBase)projects.StoredProcesses["Refresh Sales"]).m_PublicType);

                OMFolder data = Folder(fx.Broker, "Shared Data", "Data");
                Assert.Equal("CLASS", ((OMDataset)data.OMDatasets["CLASS"]).TableName);
                Assert.Equal(InformationMap.eDataType.Relational, ((InformationMap)data.InformationMaps["Class Map"]).DataType);
                Assert.Empty(data.EGProjects);
                // Cubes are read through a collection built from the folder's ID and the folder
                // itself, with the same argument layout that MetadataLibraries uses.
                var cubes = new Collection("Cubes", typeof(OMCube), data.ID, data, Base.eNodeType.Branch, true, false);
                Assert.Equal("SalesSchema", ((OMCube)cubes["Sales"]).SchemaName);

                // The same names under another folder are other objects.
                var personal = (EGProject)Folder(fx.Broker, "Users", "Projects").EGProjects["Quarterly Analysis"];
                Assert.Equal("Personal copy", personal.Description);
            }
        }

        [Fact]
        public void FoldersCreateRenameAndDeletePersist()
        {
            // TestSettings.Point sets the content-service setting to "None" only for this using
            // scope.
            using (TestSettings.Point("Directory.ContentService", "None"))
            using (var fx = new DirectoryFixture())
            {
                OMFolder shared = Folder(fx.Broker, "Shared Data");
                // CreateRootFolder is called on a folder but creates the folder at the root.
                // Because "Shared Data" is already taken there, the name comes back with " (2)"
                // appended; the child folder on the next line is named the same way.
                Assert.Equal("Shared Data (2)", shared.CreateRootFolder("Shared Data"));
                Assert.Equal("Projects (2)", shared.CreateChildFolder("Projects"));
                fx.Broker.Refresh();
                Assert.True(fx.Broker.Root.OMFolders.Contains("Shared Data (2)"));

                // After the refresh the folder is looked up again rather than reusing the instance
                // from before it.
                shared = Folder(fx.Broker, "Shared Data");
                OMFolder created = (OMFolder)shared.OMFolders["Projects (2)"];
                // A rename is a Name change followed by Update, and the saved ParentID checked
                // below shows the folder keeps its parent.
                created.Name = "Archive";
                created.Update();
                shared.Refresh();
                Assert.True(shared.OMFolders.Contains("Archive"));
                Assert.False(shared.OMFolders.Contains("Projects (2)"));
                Assert.Equal(shared.ID, (string)SavedObject(fx, "OMFolder", "Archive").Element("ParentID"));

                // Deleting a folder deletes what it holds.
                fx.Broker.DeleteObject(Folder(fx.Broker, "Shared Data", "Data"));
                fx.Broker.DeleteObject(Folder(fx.Broker, "Shared Data", "Archive"));
                shared.Refresh();
                // Only "Projects" is left once both "Data" and "Archive" are deleted.
                Assert.Equal(new[] { "Projects" }, shared.OMFolders.Select(f => f.Name));
                Assert.Null(SavedObject(fx, "OMDataset", "CLASS"));
                Assert.Null(SavedObject(fx, "OMFolder", "Archive"));
            }
        }

        /// <summary>
        /// Subscribes to SearchResultsReady, starts a search and blocks until a completion arrives.
        /// It returns every result reported, and counts completions in the out parameter so callers
        /// can assert there was exactly one.
        /// </summary>
        private static List<Base> RunSearch(DirectoryFixture fx, string xml, out int completions)
        {
            var results = new List<Base>();
            int done = 0;
            var finished = new ManualResetEvent(false);
            // The caller's context is saved so that the finally block can restore it; otherwise
            // the inline context would remain on this thread for later tests.
            SynchronizationContext previous = SynchronizationContext.Current;
            // Progress and completion run in order on the worker, as a host's UI thread would see them.
            SynchronizationContext.SetSynchronizationContext(new InlineContext());
            // Results are added under a lock because the handler can run on the search's worker
            // thread while this thread waits.
            EventHandler<SearchResultsReadyEventArgs> handler = (s, e) =>
            {
                lock (results)
                    results.AddRange(e.Results);
                // Interlocked.Increment returns 1 only for the first completion, so the event is
                // set once; any later completions still raise the count that callers check.
                if (e.SearchComplete && Interlocked.Increment(ref done) == 1)
                    finished.Set();
            };
            fx.Service.SearchResultsReady += handler;
            try
            {
                fx.Service.Search(xml, false);
                // The wait times out after 10 seconds, and a false return fails the test instead
                // of hanging it.
                Assert.True(finished.WaitOne(10000));
            }
            finally
            {
                // The handler is removed even on failure, so it cannot collect results from a
                // later search on the same service.
                fx.Service.SearchResultsReady -= handler;
                SynchronizationContext.SetSynchronizationContext(previous);
            }
            completions = done;
            return results;
        }

        /// <summary>
        /// Post runs the callback at once on the calling thread instead of queuing it, so callbacks
        /// run in the order they are posted.
        /// </summary>
        private sealed class InlineContext : SynchronizationContext
        {
            public override void Post(SendOrPostCallback d, object state)
            {
                d(state);
            }
        }

        /// <summary>
        /// Each row's attributes go into the Search element, and the expected descriptions are
        /// separated by '|'. A quoted name such as "Refresh Sales" is matched as a phrase.
        /// IncludeDescription lets "copy" match through the description. In Locations, the unknown
        /// location "Nowhere" does not stop the match under Shared Data. The LastModified row
        /// narrows a single-day range to the personal copy.
        /// </summary>
        [Theory]
        [InlineData("SearchName='quarterly'", "Quarterly sales analysis|Personal copy")]
        [InlineData("SearchName='copy' IncludeDescription='True'", "Personal copy")]
        [InlineData("SearchName='\"Refresh Sales\"'", "Reloads the sales tables")]
        [InlineData("DateRange='Specify' DateFrom='{0}' DateTo='{1}'", "Quarterly sales analysis|Reloads the sales tables")]
        [InlineData("SearchName='Quarterly' DateMode='LastModified' DateRange='Specify' DateFrom='{2}' DateTo='{3}'", "Personal copy")]
        [InlineData("SearchName='Refresh' Locations='Nowhere;Shared Data'", "Reloads the sales tables")]
        public void SearchReportsMatchesThenCompletes(string attributes, string descriptions)
        {
            using (var fx = new DirectoryFixture())
            {
                // The placeholders {0} to {3} are filled with DateTime.ToBinary values, formatted
                // with the invariant culture so that the numbers do not depend on the machine's
                // culture.
                string xml = string.Format(CultureInfo.InvariantCulture, "<Search " + attributes + "><Types>" +
                    "<Type>GARRETRA.EC.Directory.Model.EGProject</Type><Type>GARRETRA.EC.Directory.Model.StoredProcess</Type>" +
                    "</Types></Search>",
                    new DateTime(2024, 2, 1).ToBinary(), new DateTime(2024, 3, 31).ToBinary(),
                    new DateTime(2024, 7, 3).ToBinary(), new DateTime(2024, 7, 3).ToBinary());
                int completions;
                List<Base> results = RunSearch(fx, xml, out completions);
                Assert.Equal(1, completions);
                // Both lists are sorted before comparing, so the order in which results arrive
                // does not matter.
                Assert.Equal(descriptions.Split('|').OrderBy(d => d), results.Select(r => r.Description).OrderBy(d => d));
            }
        }

        [Fact]
        public void SearchAfterSigningInAgainSearchesTheNewSignIn()
        {
            // The second fixture, which is not signed in, holds an extra stored process that the
            // first fixture lacks.
            var archive = new XElement("StoredProcess", new XElement("ID", "A5TEST01.SP2"), new XElement("ParentID", "A5TEST01.FD2"),
                new XElement("Name", "Archive Sales"));
            using (var fx = new DirectoryFixture())
            using (var other = new DirectoryFixture(false, archive))
            {
                string xml = "<Search SearchName='Archive'><Types><Type>GARRETRA.EC.Directory.Model.StoredProcess</Type></Types></Search>";
                int completions;
                Assert.Empty(RunSearch(fx, xml, out completions));
                // Signing in again on the same service, this time to the other fixture's port,
                // switches the next search to that connection.
                fx.Service.Login(DirectoryFixture.Host, other.Port, DirectoryFixture.User, DirectoryFixture.Password);
                Assert.Equal("Archive Sales", RunSearch(fx, xml, out completions).Single().Name);
            }
        }

        [Fact]
        public void SearchRefusesEmptyXmlAndSavesSearches()
        {
            using (var fx = new DirectoryFixture())
            {
                // An empty search string is refused with ArgumentOutOfRangeException.
                Assert.Throws<ArgumentOutOfRangeException>(() => fx.Service.Search("", false));

                // Saved searches go to a file in the application's shared data folder. Its bytes
                // are kept so that the finally block can put back what was there, or delete the
                // file if it did not exist before.
                string file = Path.Combine(GARRETRA.EC.Environment.CurrentApplication.SharedDataFolder, "Search.xml");
                byte[] before = File.Exists(file) ? File.ReadAllBytes(file) : null;
                try
                {
                    var search = new Search(fx.Broker);
                    var searches = new Dictionary<string, string> { { "My projects", "<Search SearchName='Quarterly' />" }, { "1 all", "<Search />" } };
                    search.SaveSearches(searches);
                    // A fresh Search reads back the same dictionary, showing that the searches
                    // were written to the file and not only kept in memory.
                    Assert.Equal(searches, new Search(fx.Broker).SavedSearches);
                }
                finally
                {
                    if (before == null)
                        File.Delete(file);
                    else
                        File.WriteAllBytes(file, before);
                }
            }
        }

        [Fact]
        public void GetObjectFindsByFullNameAndPathAndClearRefreshes()
        {
            using (TestSettings.Point("Directory.ContentService", "None"))
            using (var fx = new DirectoryFixture())
            {
                OMFolder projects = Folder(fx.Broker, "Users", "Projects");
                Base project = projects.EGProjects["Quarterly Analysis"] as Base;
                // GetObject resolves the same object from its FullName, from an SBIP URL and from
                // a path ending in a type suffix. A path with a missing segment returns null
                // rather than throwing.
                Assert.Same(project, fx.Broker.GetObject(project.FullName));
                Assert.Same(project, fx.Broker.GetObject("SBIP://METASERVER/Users/Projects/Quarterly Analysis(Project.EG)"));
                Assert.Same(projects, fx.Broker.GetObject("/Users/Projects(Folder)"));
                Assert.Null(fx.Broker.GetObject("SDS://OMFolders/Users/OMFolders/Nothing/EGProjects/Quarterly Analysis"));
                Assert.Null(fx.Broker.GetObject("/Users/Nothing(Project.EG)"));

                // The new child folder is not in the already loaded collection until Clear is
                // called with the folder's FullName.
                projects.CreateChildFolder("Drafts");
                Assert.False(projects.OMFolders.Contains("Drafts"));
                fx.Service.Clear(projects.FullName);
                Assert.True(projects.OMFolders.Contains("Drafts"));

                projects.CreateRootFolder("Archive");
                // Clear with null starts from the root, which brings in the root folder created
                // just above.
                fx.Service.Clear(null);
                Assert.True(fx.Broker.Root.OMFolders.Contains("Archive"));
            }
        }

        [Fact]
        public void AccessListShowsGroupsAndSavesChanges()
        {
            using (TestSettings.Point("Directory.ContentService", "None"))
            using (var fx = new DirectoryFixture())
            {
                OMFolder projects = Folder(fx.Broker, "Shared Data", "Projects");
                var access = projects.AccessList.ToDictionary(g => g.Name);
                // Each access entry has read and write flags: Analysts have both, while Viewers
                // can only read.
                Assert.Equal(new[] { "Analysts", "Viewers" }, access.Keys.OrderBy(n => n));
                Assert.True(access["Analysts"].ReadAccess && access["Analysts"].WriteAccess);
                Assert.True(access["Viewers"].ReadAccess && !access["Viewers"].WriteAccess);
                Assert.Empty(Folder(fx.Broker, "Users").AccessList);

                // The access entry is a Group, so it can be changed and saved in its own right.
                Group viewers = (Group)access["Viewers"];
                viewers.Description = "Read only";
                viewers.Update();
                Assert.Equal("Read only", (string)SavedObject(fx, "Group", "Viewers").Element("Description"));

                // The folder saves the access list it read.
                viewers.WriteAccess = true;
                projects.Update();
                // The folder is looked up afresh so that the check sees the saved access list, not
                // the object that was changed.
                Group reread = Folder(fx.Broker, "Shared Data", "Projects").AccessList.OfType<Group>().Single(g => g.Name == "Viewers");
                Assert.True(reread.WriteAccess);
                Assert.Equal("Read only", reread.Description);

                // The group saves its own access to the folder and keeps its access to others.
                reread.WriteAccess = false;
                reread.Update();
                // Each saved Access element pairs an Object attribute with a right. The strings
                // are built as ID=right and sorted, so the test does not depend on element order.
                Assert.Equal(new[] { "A5TEST01.FD2=R", "A5TEST01.FD3=R" },
                    SavedObject(fx, "Group", "Viewers").Elements("Access").Select(a => (string)a.Attribute("Object") + "=" + a.Value).OrderBy(a => a));
            }
        }

        [Fact]
        public void ActionSavesAndLockdownAnswersAsActionSays()
        {
            using (var fx = new DirectoryFixture())
            {
                // Action keeps its authorization state in static members, so it is cleared first
                // to stop earlier tests from leaking in.
                Action.Clear();
                try
                {
                    // The repository defines no action: lockdown is off and everything is allowed.
                    Assert.False(Action.AuthorizationEnabled);
                    Assert.Null(Action.AllActions);
                    Assert.True(Action.IsAuthorized(Action.eProgID.AllowPublishing));

                    Action action = (Action)fx.Broker.NewObject(typeof(Action));
                    action.Name = "Publish";
                    action.Description = "Publishing";
                    // Saving an action with no Type set stores it as "Feature" and gives it an ID.
                    action.Update();
                    XElement saved = SavedObject(fx, "Action", "Publish");
                    Assert.Equal("Feature", (string)saved.Element("Type"));
                    Assert.False(string.IsNullOrEmpty((string)saved.Element("ID")));

                    // Building an Action from XML adds it to the static table, which switches
                    // lockdown on.
                    new Action("<Action><Name>Publish</Name><ProgID>AllowPublishing</ProgID><Type>Task</Type><Authorized>false</Authorized></Action>", fx.Broker.Root);
                    Assert.True(Action.AuthorizationEnabled);
                    Assert.False(Action.IsAuthorized(Action.eProgID.AllowPublishing));
                    // A ProgID that no action defines counts as authorized.
                    Assert.True(Action.IsAuthorized("Unknown"));
                    // AllActions is indexed with the lower-case ProgID and holds each action's
                    // Authorized flag.
                    Assert.False(Action.AllActions["allowpublishing"]);
                    Action.Clear();
                    Assert.True(Action.IsAuthorized(Action.eProgID.AllowPublishing));
                }
                finally
                {
                    Action.Clear();
                }
            }
        }

        // Lockdown loads the repository's actions of the signed-in broker's software component
        [Theory]
        [InlineData(null, true)]
        [InlineData("Other", false)]
        public void LockdownLoadsTheRepositoryActions(string component, bool enabled)
        {
            // Builds an Action element whose ID, Name and ProgID all come from the given ProgID.
            Func<string, bool, XElement> action = (progID, authorized) => new XElement("Action", new XElement("ID", "A5TEST01." + progID),
                new XElement("Name", progID), new XElement("ProgID", progID), new XElement("Type", "Task"), new XElement("Authorized", authorized));
            // The repository holds two actions: publishing is denied and the other is allowed.
            using (var fx = new DirectoryFixture(false, action("AllowPublishing", false), action("CreateModifyGARRETRAProgram", true)))
            {
                Action.Clear();
                try
                {
                    // Nobody signed in: off, and the first check after the sign-in loads.
                    Assert.False(Action.AuthorizationEnabled);
                    Assert.Null(Action.AllActions);
                    fx.Service.Login(DirectoryFixture.Host, fx.Port, DirectoryFixture.User, DirectoryFixture.Password);
                    // With no software component, the repository's actions load and lockdown is
                    // on. With "Other", lockdown stays off and publishing is allowed.
                    fx.Broker.SoftwareComponent = component;
                    Assert.Equal(enabled, Action.AuthorizationEnabled);
                    // When lockdown is on, publishing is refused because its action says
                    // Authorized false.
                    Assert.Equal(enabled, !Action.IsAuthorized(Action.eProgID.AllowPublishing));
                    Assert.True(Action.IsAuthorized(Action.eProgID.CreateModifyGARRETRAProgram));

                    // After sign-out it is as before any sign-in.
                    fx.Service.Dispose();
                    Action.Clear();
                    Assert.False(Action.AuthorizationEnabled);
                    Assert.Null(Action.AllActions);
                }
                finally
                {
                    Action.Clear();
                }
            }
        }

        // What the login modes and the WIP service rest on.
        [Fact]
        public void StoredLoginsPromptsAndOneTimePasswords()
        {
            using (var fx = new DirectoryFixture())
            {
                // The fixture user has a stored login under the "HostAuth" domain and none under
                // "OtherAuth".
                AuthenticationManager auth = fx.Broker.AuthenticationManager;
                Login stored = auth.GetLogin("HostAuth");
                Assert.Equal("ann", stored.Userid);
                Assert.Equal(Login.eState.Existing, stored.Status);
                Assert.Null(auth.GetLogin("OtherAuth"));

                // Without a handler the prompt is canceled; with one it gives the host's answer.
                Assert.Equal(Login.eState.Canceled, auth.PromptLogin("Prompt Server", "Server", new Login()).Status);
                // The host handler supplies a new user and password, so the prompted login comes
                // back marked Modified.
                fx.Service.LoginRequired += (s, e) => { e.User = "ann2"; e.Password = "pw2"; };
                Login prompted = auth.PromptLogin("Workspace Server", "Server", stored);
                Assert.Equal(Login.eState.Modified, prompted.Status);
                Assert.Equal("ann2", prompted.Userid);
                // PutLogin stores the prompted credentials under the same domain, and DeleteLogin
                // then removes them from both the lookup and the user's saved Login elements.
                auth.PutLogin(prompted);
                Assert.Equal("pw2", auth.GetLogin("HostAuth").Password);
                auth.DeleteLogin(prompted);
                Assert.Null(auth.GetLogin("HostAuth"));
                Assert.Empty(fx.Saved.Elements("User").First(u => (string)u.Attribute("Name") == "ann").Elements("Login"));

                // The one-time password can be redeemed only once; the second attempt fails.
                AuthToken token = auth.GetOTP(null);
                Assert.Equal("ann", token.User);
                Assert.True(SASOMI.MetadataServer.RedeemOneTimePassword("ann", token.Password));
                Assert.False(SASOMI.MetadataServer.RedeemOneTimePassword("ann", token.Password));
                // CheckAccount accepts the account's real password and rejects a wrong one.
                Assert.True(SASOMI.MetadataServer.CheckAccount("ann", "ann-pw"));
                Assert.False(SASOMI.MetadataServer.CheckAccount("ann", "wrong"));
            }
        }

        [Fact]
        public void ServiceUrlIsTheRegisteredOne()
        {
            using (var fx = new DirectoryFixture())
            {
                OMSProvider provider = fx.Broker.OMSProvider;
                // The registered URL comes back from GetSecuredServiceURI, while an unregistered
                // service name raises ServiceNotFound.
                fx.Server.RegisterService("DAVService", "http://localhost:" + fx.Port + "/dav");
                Assert.Equal("http://localhost:" + fx.Port + "/dav", provider.GetSecuredServiceURI("DAVService", fx.Broker.AuthenticationManager).ToString());
                var ex = Assert.Throws<WebServicesException>(() => provider.GetSecuredServiceURI("NoService", fx.Broker.AuthenticationManager));
                Assert.Equal(WebServicesException.eErrorCode.ServiceNotFound, ex.ErrorCode);
                // A known object ID maps to its repository name, and an unknown ID gives null.
                Assert.Equal("Foundation", provider.GetRepositoryForObject("A5TEST01.LB1"));
                Assert.Null(provider.GetRepositoryForObject("A5TEST01.NONE"));
            }
        }
    }
}
