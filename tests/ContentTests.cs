/*
 * Exercises project and folder content through three content services (File, DAV and WIP), each
 * selected by the name passed to ContentStore and registered with the fixture's server. The
 * store's indexer turns a content path into a local file or folder path, so results are checked
 * directly with System.IO; a project's content lives under its folder path plus the project name
 * with "(Project.EG)" appended. SaveProject writes bytes to a file in the fixture folder and
 * creates an EGProject whose ContentPath names that file; the tests expect Update to copy it into
 * the store. Reread refreshes a folder before looking a project up, so the lookup sees renames and
 * deletes made through other objects. Fixture and store are both disposed by using blocks at the
 * end of each test.
 */
using System;
using System.IO;
using System.Linq;
using GARRETRA.EC.Directory.Model;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    /// <summary>
    /// The content of metadata documents through the File, DAV and WIP content services.
    /// </summary>
    public class ContentTests
    {
        /// <summary>
        /// Store path of the Projects folder; project keys are this plus "/", the project name and
        /// "(Project.EG)", e.g. "/Shared Data/Projects/Budget.egp(Project.EG)".
        /// </summary>
        private const string c_Projects = "/Shared Data/Projects";

        private static OMFolder SharedData(DirectoryFixture fx)
        {
            return (OMFolder)fx.Broker.Root.OMFolders["Shared Data"];
        }

        /// <summary>Saves a new project with the given bytes in the folder, as a host does.</summary>
        private static EGProject SaveProject(DirectoryFixture fx, OMFolder folder, string name, byte[] bytes)
        {
            // The content file is written before Update because Update reads ContentPath; the
            // first test then expects these same bytes under the store key for the name.
            string contentPath = Path.Combine(fx.Folder, name);
            File.WriteAllBytes(contentPath, bytes);
            var project = (EGProject)fx.Broker.NewObject(typeof(EGProject));
            project.Name = name;
            project.Location = folder;
            project.ContentPath = contentPath;
            project.Update();
            return project;
        }

        private static EGProject Reread(OMFolder folder, string name)
        {
            // Without Refresh, the EGProjects collection could still hold the state from before an
            // update made through another object.
            folder.Refresh();
            return (EGProject)folder.EGProjects[name];
        }

        [Theory]
        [InlineData("File")]
        [InlineData("DAV")]
        [InlineData("WIP")]
        public void ProjectContentIsSavedReadRenamedAndDeleted(string service)
        {
            using (var fx = new DirectoryFixture())
            using (var store = new ContentStore(service))
            {
                store.Register(fx.Server);
                var folder = (OMFolder)SharedData(fx).OMFolders["Projects"];
                // The bytes include values above 127 and a CR LF pair, so the byte-exact
                // comparisons fail if a service changes line endings or text encoding.
                byte[] bytes = { 0, 1, 2, 250, 13, 10 };
                SaveProject(fx, folder, "Budget.egp", bytes);
                Assert.Equal(bytes, File.ReadAllBytes(store[c_Projects + "/Budget.egp(Project.EG)"]));

                // A loaded project renamed before any other content call.
                EGProject project = Reread(folder, "Budget.egp");
                project.Name = "Forecast.egp";
                project.Update();
                // The old key must be gone and the new key must hold the same bytes, so the rename
                // moves the content.
                Assert.False(File.Exists(store[c_Projects + "/Budget.egp(Project.EG)"]));
                Assert.Equal(bytes, File.ReadAllBytes(store[c_Projects + "/Forecast.egp(Project.EG)"]));

                // Looking the project up by its new name checks that metadata carries the rename
                // too; GetContent then writes a file named after the project into the target
                // folder.
                project = Reread(folder, "Forecast.egp");
                string target = Path.Combine(fx.Folder, "out");
                Directory.CreateDirectory(target);
                project.GetContent(target);
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(target, "Forecast.egp")));

                // Deleting must remove the content, drop the project from the refreshed folder and
                // leave no trace of its name anywhere in the saved metadata XML.
                fx.Broker.DeleteObject(project);
                Assert.False(File.Exists(store[c_Projects + "/Forecast.egp(Project.EG)"]));
                folder.Refresh();
                Assert.False(folder.EGProjects.Contains("Forecast.egp"));
                Assert.DoesNotContain("Forecast.egp", fx.Saved.ToString());
            }
        }

        [Fact]
        public void SavedProjectStaysOneObjectInMetadata()
        {
            using (var fx = new DirectoryFixture())
            using (var store = new ContentStore("File"))
            {
                store.Register(fx.Server);
                EGProject project = SaveProject(fx, (OMFolder)SharedData(fx).OMFolders["Projects"], "a.egp", new byte[] { 1 });
                // A second Update with no changes, then a rename: exactly one EGProject element
                // with an ".egp" name may remain. The filter skips seeded projects such as
                // "Quarterly Analysis".
                project.Update();
                project.Name = "b.egp";
                project.Update();
                Assert.Equal(new[] { "b.egp" }, fx.Saved.Elements("EGProject").Select(e => (string)e.Element("Name")).Where(n => n.EndsWith(".egp")));
                Assert.True(File.Exists(store[c_Projects + "/b.egp(Project.EG)"]));
            }
        }

        [Theory]
        [InlineData("File")]
        [InlineData("DAV")]
        [InlineData("WIP")]
        public void FolderRenameAndDeleteMoveAndRemoveItsContentFolder(string service)
        {
            using (var fx = new DirectoryFixture())
            using (var store = new ContentStore(service))
            {
                store.Register(fx.Server);
                OMFolder parent = SharedData(fx);
                // The name that CreateChildFolder returns is the one used from here on, including
                // as the old store folder that the rename must remove.
                string name = parent.CreateChildFolder("Plans");
                parent.Refresh();
                var folder = (OMFolder)parent.OMFolders[name];
                SaveProject(fx, folder, "Plan.egp", new byte[] { 7 });

                folder.Name = "Plans 2024";
                folder.Update();
                Assert.False(Directory.Exists(store["/Shared Data/" + name]));
                Assert.Equal(new byte[] { 7 }, File.ReadAllBytes(store["/Shared Data/Plans 2024/Plan.egp(Project.EG)"]));

                // Deleting the folder must remove its content directory from the store as well as
                // its entry in the parent.
                fx.Broker.DeleteObject(folder);
                Assert.False(Directory.Exists(store["/Shared Data/Plans 2024"]));
                parent.Refresh();
                Assert.False(parent.OMFolders.Contains("Plans 2024"));
            }
        }

        /// <summary>
        /// With "None" the message says no DAV content service is configured; with a real service,
        /// the seeded project was never saved into the fresh store, so the content call itself
        /// fails. In both cases nothing is written to the target folder.
        /// </summary>
        [Theory]
        [InlineData("None", "DAV content services must be configured to retrieve project")]
        [InlineData("File", "DAV call to get content failed.")]
        [InlineData("DAV", "DAV call to get content failed.")]
        [InlineData("WIP", "DAV call to get content failed.")]
        public void GetContentWithoutServiceOrContentFails(string service, string message)
        {
            using (var fx = new DirectoryFixture())
            using (var store = new ContentStore(service))
            {
                store.Register(fx.Server);
                var project = (EGProject)((OMFolder)SharedData(fx).OMFolders["Projects"]).EGProjects["Quarterly Analysis"];
                var ex = Assert.Throws<InvalidOperationException>(() => project.GetContent(fx.Folder));
                Assert.Equal(message, ex.Message);
                Assert.False(File.Exists(Path.Combine(fx.Folder, "Quarterly Analysis")));
            }
        }

        [Fact]
        public void WipRefusesAContentPathThatDoesNotExist()
        {
            using (var fx = new DirectoryFixture())
            using (var store = new ContentStore("WIP"))
            {
                store.Register(fx.Server);
                var project = (EGProject)fx.Broker.NewObject(typeof(EGProject));
                project.Name = "Missing.egp";
                project.Location = (OMFolder)SharedData(fx).OMFolders["Projects"];
                project.ContentPath = Path.Combine(fx.Folder, "no-such-file.egp");
                // WIP checks at Update that ContentPath exists: the SDSException wraps an
                // ArgumentException whose ParamName is "contentPath", and nothing is stored.
                var ex = Assert.Throws<SDSException>(() => project.Update());
                Assert.Equal("contentPath", Assert.IsType<ArgumentException>(ex.InnerException).ParamName);
                Assert.False(File.Exists(store[c_Projects + "/Missing.egp(Project.EG)"]));
            }
        }

        [Theory]
        [InlineData("File")]
        [InlineData("DAV")]
        public void FolderContentsListsFilesThenFolders(string service)
        {
            using (var store = new ContentStore(service))
            {
                Directory.CreateDirectory(store["/A/Sub"]);
                File.WriteAllText(store["/A/p.egp(Project.EG)"], "x");
                // The service is built straight on the store (its URL for DAV, its root for File),
                // without a fixture or server.
                IContentService content = service == "DAV" ? new DAVContentService(new Uri(store.Url)) : new FileContentService(store.Root);

                var both = content.FolderContents("/A", eContentType.Both);
                // Files are listed before folders. DAV gives full paths and ends folders with "/",
                // so names are trimmed first: GetFileName("/A/Sub/") is empty, while
                // GetFileName("/A/Sub") is "Sub".
                Assert.Equal(new[] { "p.egp(Project.EG)", "Sub" }, both.Select(p => Path.GetFileName(p.TrimEnd('/'))));
                if (service == "DAV")
                    Assert.Equal(new[] { "/A/p.egp(Project.EG)", "/A/Sub/" }, both);
                Assert.Equal(new[] { "Sub" }, content.FolderContents("/A", eContentType.Folders).Select(p => Path.GetFileName(p.TrimEnd('/'))));
                // Listing a folder that does not exist throws DirectoryNotFoundException for both
                // services.
                Assert.Throws<DirectoryNotFoundException>(() => content.FolderContents("/none", eContentType.Files));
            }
        }
    }
}
