/*
 * Tests libraries, data sets, columns, sessions and host facts against a WorkspaceFixture built
 * from metadata XElements, mostly made by Lib. The fixture gives servers by name through its
 * indexer and, through StandIn, the LocalWorkspaceServer behind each one; the server's RootFolder
 * is where tests lay down data, and relative library paths such as "sales" resolve under it.
 * WriteClass writes a CLASS table and a CLASSV view with LocalDataset, which tests read back
 * through Library, Dataset, Column and BoundLibrary objects or through fx.Directory.Service. A
 * workspace taken with GetWorkspace is handed back with ReturnWorkspace, inside finally where
 * assertions come between the two. Several tests then use Assert.Same to check that the next
 * GetWorkspace gives the same workspace again, even after a failed assignment.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using GARRETRA;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Utilities;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    public class DataTests
    {
        /// <summary>
        /// Builds a Library element for the "Workspace Server" context with the BASE engine. The ID
        /// is fixed text plus the libref (libref SALES gives "A5TEST01.XSALES"), and AssignMode is
        /// stored as its integer value. Extra elements passed in more become further children,
        /// because XElement flattens nested content arrays.
        /// </summary>
        private static XElement Lib(string name, string libref, string path, Library.eAssignMode mode, params object[] more)
        {
            return new XElement("Library", new XElement("ID", "A5TEST01.X" + libref), new XElement("Name", name),
                new XElement("Server", "Workspace Server"), new XElement("Libref", libref), new XElement("Engine", "BASE"),
                new XElement("Path", path), new XElement("AssignMode", (int)mode), more);
        }

        /// <summary>The CLASS table (indexed, sorted by Name) and CLASSV view in the folder.</summary>
        private static void WriteClass(string folder)
        {
            Directory.CreateDirectory(folder);
            var table = new LocalDataset("CLASS") { Indexed = true };
            // The last LocalColumn argument is 1 only for Name; DatasetsAndColumns reads these
            // back as SortedBy 1, 0, 0. The formats DATE9. and DOLLAR12.2 come back as the data
            // types Date and Currency.
            table.Columns.Add(new LocalColumn("Name", "char", 8, "$8.", "$8.", "Student", 1));
            table.Columns.Add(new LocalColumn("Born", "num", 8, "DATE9.", "DATE9.", "Birth date", 0));
            table.Columns.Add(new LocalColumn("Fee", "num", 8, "DOLLAR12.2", "", "", 0));
            table.Write(folder);
            // A member written with MemberType "VIEW" is expected to come back as
            // Dataset.eType.View.
            new LocalDataset("CLASSV") { MemberType = "VIEW" }.Write(folder);
        }

        [Fact]
        public void LibrariesMergeLiveAndMetadata()
        {
            using (var fx = new WorkspaceFixture(Lib("Sales", "SALES", "sales", Library.eAssignMode.Client),
                Lib("Server Only", "SRVONLY", "none", Library.eAssignMode.Server)))
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Directory.CreateDirectory(Path.Combine(root, "sales"));
                Directory.CreateDirectory(Path.Combine(root, "a"));
                Directory.CreateDirectory(Path.Combine(root, "b"));
                Server server = fx["Workspace Server"];
                // Sales is both defined in metadata and assigned live, so its Origin must carry
                // both flags; the ACCESS=READONLY option must show as IsReadOnly.
                server.AssignLibrary("SALES", "BASE", "sales", "ACCESS=READONLY");
                // A live library over two folders with no engine given. Both must be resolved to
                // full paths under the root and joined by ", " (root/a and root/b give "root/a,
                // root/b"), the engine must default to BASE and the assign mode must be Client.
                server.AssignLibrary("BOTH", "", "('a' 'b')", "ACCESS=READONLY");

                var libs = fx.Directory.Service.GetLibraries("Workspace Server").ToDictionary(l => l.Name);
                Assert.Contains("WORK", libs.Keys);
                Assert.Contains("SASHELP", libs.Keys);
                // A Server-mode library whose folder was never created is left out of the list,
                // while WORK and SASHELP are listed.
                Assert.DoesNotContain("Server Only", libs.Keys);

                var sales = (Library)server.Libraries["Sales"];
                Assert.Equal(Base.eOrigin.Metadata | Base.eOrigin.Live, sales.Origin);
                Assert.True(sales.IsReadOnly);
                var both = (Library)server.Libraries["BOTH"];
                Assert.Equal(Base.eOrigin.Live, both.Origin);
                Assert.Equal(Path.Combine(root, "a") + ", " + Path.Combine(root, "b"), both.Path);
                Assert.Equal("BASE", both.Engine);
                Assert.Equal(Library.eAssignMode.Client, both.AssignMode);
                Assert.Equal("ACCESS=READONLY", both.Options);
                Assert.True(both.IsReadOnly);
                var work = (Library)server.Libraries["WORK"];
                Assert.True(work.IsTemp);
                Assert.Equal(Base.eOrigin.Metadata, ((Library)server.Libraries["Sample Data"]).Origin);

                // A blank server name and an unknown server name must both throw
                // ArgumentException.
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetLibraries(" "));
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetLibraries("No Server"));
            }
        }

        [Fact]
        public void DatasetsAndColumns()
        {
            using (var fx = new WorkspaceFixture(Lib("Sales", "SALES", "sales", Library.eAssignMode.Client)))
            {
                // The data goes under "sales" because that is the Path given to Lib for the Sales
                // library.
                WriteClass(Path.Combine(fx.StandIn("Workspace Server").RootFolder, "sales"));
                var sets = fx.Directory.Service.GetDatasets("Workspace Server", "Sales");
                Assert.Equal(new[] { "CLASS", "CLASSV" }, sets.Select(d => d.Name).OrderBy(n => n));

                var library = (Library)fx["Workspace Server"].Libraries["Sales"];
                var table = (Dataset)library.Datasets["CLASS"];
                Assert.True(table.IsIndexed);
                Assert.Equal(Dataset.eType.Data, table.Type);
                Assert.Equal(Dataset.eType.View, ((Dataset)library.Datasets["CLASSV"]).Type);

                // Columns are put in VarNum order before comparing, since only VarNum is asserted
                // as their order; VarNum counts the columns from 1 in the order WriteClass added
                // them.
                var columns = table.Columns.Cast<Column>().OrderBy(c => c.VarNum).ToList();
                Assert.Equal(new[] { "Name", "Born", "Fee" }, columns.Select(c => c.Name));
                Assert.Equal(new[] { "Character", "Date", "Currency" }, columns.Select(c => c.DataType.ToString()));
                Assert.Equal(new[] { 1, 2, 3 }, columns.Select(c => c.VarNum));
                Assert.Equal(new[] { 1, 0, 0 }, columns.Select(c => c.SortedBy));
                Assert.Equal(8, columns[1].Length);
                Assert.Equal("DATE9.", columns[1].Format);
                Assert.Equal("DATE9.", columns[1].Informat);
                Assert.Equal("Birth date", columns[1].Label);

                // Each argument is checked: blank server, blank library, unknown server and
                // unknown library must all throw ArgumentException.
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetDatasets("", "Sales"));
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetDatasets("Workspace Server", " "));
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetDatasets("No Server", "Sales"));
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetDatasets("Workspace Server", "No Library"));
            }
        }

        [Fact]
        public void AssignIsAssignedAndUnassign()
        {
            using (var fx = new WorkspaceFixture(Lib("Sales", "SALES", "sales", Library.eAssignMode.Client),
                Lib("Missing", "MISSING", "nowhere", Library.eAssignMode.Client),
                Lib("Work", "WORK", "", Library.eAssignMode.Server)))
            {
                Directory.CreateDirectory(Path.Combine(fx.StandIn("Workspace Server").RootFolder, "sales"));
                Server server = fx["Workspace Server"];
                var sales = (Library)server.Libraries["Sales"];
                var missing = (Library)server.Libraries["Missing"];
                GARRETRAWorkspace ws = server.GetWorkspace();
                try
                {
                    // Assign must return the assigned library under its libref, and Unassign must
                    // undo it in the same workspace.
                    Assert.False(sales.IsAssigned(ws));
                    Assert.Equal("SALES", sales.Assign(ws).Name);
                    Assert.True(sales.IsAssigned(ws));
                    sales.Unassign(ws);
                    Assert.False(sales.IsAssigned(ws));

                    // WORK in Server mode, with an empty path, must assign as a temporary library.
                    Assert.True(((Library)server.Libraries["Work"]).Assign(ws).IsTemp);
                    // "nowhere" is never created under the root. TryAssign must return false
                    // without throwing, Assign must throw InvalidLibrarySpec, and neither may
                    // leave the libref assigned.
                    Assert.False(missing.TryAssign(ws));
                    Assert.Equal(eErrorCode.InvalidLibrarySpec, Assert.Throws<SDSException>(() => missing.Assign(ws)).ErrorCode);
                    Assert.False(missing.IsAssigned(ws));
                }
                finally
                {
                    server.ReturnWorkspace(ws);
                }
            }
        }

        // A library that fails to assign hands its workspace back, so the session and its librefs stay
        [Fact]
        public void FailedAssignmentReturnsTheWorkspace()
        {
            using (var fx = new WorkspaceFixture(Lib("Sales", "SALES", "sales", Library.eAssignMode.Client),
                Lib("Missing", "MISSING", "nowhere", Library.eAssignMode.Client)))
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                WriteClass(Path.Combine(root, "sales"));
                Server server = fx["Workspace Server"];
                var table = (Dataset)((Library)server.Libraries["Sales"]).Datasets["CLASS"];
                GARRETRAWorkspace ws = server.GetWorkspace();
                // The libref is removed and the folder deleted after the workspace goes back, so
                // the next read of table.Columns has to assign SALES again and fail.
                table.Library.Unassign(ws);
                server.ReturnWorkspace(ws);
                Directory.Delete(Path.Combine(root, "sales"), true);

                Assert.Equal(eErrorCode.InvalidLibrarySpec, Assert.Throws<SDSException>(() => table.Columns).ErrorCode);
                var missing = (Library)server.Libraries["Missing"];
                Assert.Equal(eErrorCode.InvalidLibrarySpec, Assert.Throws<SDSException>(() => missing.Datasets).ErrorCode);
                // After both failed reads, the next GetWorkspace must give the same workspace that
                // was handed back before them.
                Assert.Same(ws, server.GetWorkspace());
            }
        }

        // A client-assigned library saved in metadata is listed and read in a new session
        [Fact]
        public void SavedLibraryKeepsItsAssignMode()
        {
            using (var fx = new WorkspaceFixture())
            {
                WriteClass(Path.Combine(fx.StandIn("Workspace Server").RootFolder, "sales"));
                // The library is made through the broker rather than fixture XML. After Update,
                // GetDatasets must find both CLASS and CLASSV, which makes the count 2.
                var added = (Library)fx.Broker.NewObject(typeof(Library));
                added.Name = "Sales";
                added.Libref = "SALES";
                added.Path = "sales";
                added.ServerName = "Workspace Server";
                added.AssignMode = Library.eAssignMode.Client;
                added.Update();
                Assert.Equal(2, fx.Directory.Service.GetDatasets("Workspace Server", "Sales").Count());
            }
        }

        // The META engine assigns the library that metadata defines
        [Fact]
        public void MetadataEngineLibrariesAssign()
        {
            using (var fx = new WorkspaceFixture(Lib("Meta", "METALIB", "sales", Library.eAssignMode.MLEShowAll),
                Lib("Unknown", "UNKNOWN", "", Library.eAssignMode.MLEShowDefined)))
            {
                WriteClass(Path.Combine(fx.StandIn("Workspace Server").RootFolder, "sales"));
                Server server = fx["Workspace Server"];
                var meta = (Library)server.Libraries["Meta"];
                // Reading the data sets of an MLEShowAll library is expected to assign it in the
                // workspace, which the next check relies on.
                Assert.Equal(new[] { "CLASS", "CLASSV" }, meta.Datasets.Cast<Dataset>().Select(d => d.Name).OrderBy(n => n));
                GARRETRAWorkspace ws = server.GetWorkspace();
                try
                {
                    Assert.True(meta.IsAssigned(ws));
                    var unknown = (Library)server.Libraries["Unknown"];
                    // Once Unknown is deleted from metadata, assigning the object still held must
                    // fail with InvalidLibrarySpec.
                    fx.Broker.DeleteObject(unknown);
                    Assert.Equal(eErrorCode.InvalidLibrarySpec, Assert.Throws<SDSException>(() => unknown.Assign(ws)).ErrorCode);
                }
                finally
                {
                    server.ReturnWorkspace(ws);
                }
            }
        }

        [Fact]
        public void LibnameStatements()
        {
            // These elements are passed together as one array; Lib flattens them into the Defined
            // library, making it a DBMS library with Prompt login.
            var dbms = new object[] { new XElement("IsDBMS", "true"), new XElement("LoginMode", "Prompt") };
            using (var fx = new WorkspaceFixture(
                Lib("Fixed", "FIX", "data", Library.eAssignMode.Client, new XElement("Options", "ACCESS=READONLY"),
                    new XElement("LoginMode", "Fixed"), new XElement("Userid", "u"), new XElement("Password", "p'w")),
                Lib("Cached", "CACHED", "data", Library.eAssignMode.Client, new XElement("LoginMode", "Cache"), new XElement("AuthDomain", "HostAuth")),
                Lib("All", "ALL", "", Library.eAssignMode.MLEShowAll),
                Lib("Defined", "DEF", "", Library.eAssignMode.MLEShowDefined, dbms),
                Lib("Work", "WORK", "", Library.eAssignMode.Server)))
            {
                // Prompt login raises LoginRequired. The credentials given here must show up in
                // the Defined statement as DBUSER and as DBPASS, the password having gone through
                // GARRETRAEncryption.Encrypt.
                fx.Directory.Service.LoginRequired += (s, e) => { e.User = "dbu"; e.Password = "dbp"; };
                Server server = fx["Workspace Server"];
                server.ReturnWorkspace(server.GetWorkspace());
                Func<string, string> statement = name => ((Library)server.Libraries[name]).LibnameStatement();

                // Fixed login adds USER and PASSWORD after the library options. A quote inside a
                // value is doubled, so p'w becomes 'p''w'.
                Assert.Equal("Libname FIX BASE 'data' ACCESS=READONLY USER='u' PASSWORD='p''w'", statement("Fixed"));
                // Cache login adds AUTHDOMAIN instead of credentials; the double space is part of
                // the expected text.
                Assert.Equal("Libname CACHED BASE 'data'  AUTHDOMAIN='HostAuth'", statement("Cached"));
                // META libraries get REPNAME and a LIBURI naming the library and its server
                // context; METAOUT=DATA is expected for MLEShowAll and must be absent for
                // MLEShowDefined.
                Assert.Equal("Libname ALL META  REPNAME='Foundation' LIBURI=\"GARRETRALibrary?*[@Name='All']" +
                    "[DeployedComponents/ServerContext[@Name='Workspace Server']]\" METAOUT=DATA", statement("All"));
                string defined = statement("Defined");
                Assert.DoesNotContain("METAOUT", defined);
                Assert.Contains(" DBUSER='dbu' DBPASS='" + GARRETRA.EC.Utilities.Misc.GARRETRAEncryption.Encrypt("dbp") + "'", defined);
                // A Server-mode library must give an empty statement.
                Assert.Equal(string.Empty, statement("Work"));
            }
        }

        [Fact]
        public void SubmitLogMacrosOptionsAndOutput()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Server server = fx["Workspace Server"];
                GARRETRAWorkspace ws = server.GetWorkspace();
                // Three statements are submitted: a %let, a libname to a folder that does not
                // exist, and a data step.
                ws.Submit("%let color = blue;\nlibname bad '/no/such/folder';\ndata x; run;");
                Assert.True(ws.FlushLog());
                // Four non-empty lines are expected: one starting "s11 ", the echoed data step
                // line, an "e ERROR:" line for the bad libref and one more. A second GetLog
                // returns empty, so reading the log consumes it.
                string[] log = ws.GetLog().Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                Assert.Equal(4, log.Length);
                Assert.StartsWith("s11 ", log[0]);
                Assert.Contains("s 3     data x; run;", log);
                Assert.Contains(log, l => l.StartsWith("e ERROR: Library BAD does not exist", StringComparison.Ordinal));
                Assert.Equal(string.Empty, ws.GetLog());

                ws.SetGARRETRANamingOptions("ANY", "EXTEND");
                // FlushLog returns false because setting the naming options must leave nothing in
                // the log.
                Assert.False(ws.FlushLog());
                string path = null;
                // The ODS file name is relative, so the path raised with OutputComplete must
                // resolve under RootFolder, where GetFileList then finds the file.
                ws.OutputComplete += (s, e) => path = ((GARRETRAWorkspace)s).ODSPath;
                ws.Submit("ods html file='out.html'; proc print; run; ods html close;");
                Assert.Equal(Path.Combine(root, "out.html"), path);
                Assert.Equal(new[] { "out.html" }, ws.GetFileList(root));
                server.ReturnWorkspace(ws);

                // After the workspace is returned, the server must still report the macro variable
                // set by %let and the VALIDVARNAME set above; an unknown macro gives null.
                Assert.Equal("blue", server.GetGARRETRAMacroValue("COLOR"));
                Assert.Null(server.GetGARRETRAMacroValue("NOSUCH"));
                Assert.Equal("ANY", server.GetGARRETRASystemOption("VALIDVARNAME"));
                ws = server.GetWorkspace();
                // Passing "SERVER" for both options: SystemSettings must then report ANY and
                // EXTEND, the values this test set on the server earlier.
                ws.SetGARRETRANamingOptions("SERVER", "SERVER");
                server.ReturnWorkspace(ws);
                Assert.Equal("ANY", SystemSettings.ValidVarNameOptionOnServer);
                Assert.Equal("EXTEND", SystemSettings.ValidMemNameOptionOnServer);
            }
        }

        [Fact]
        public void BoundLibrariesOfAZOSServer()
        {
            // A z/OS context whose folder root and bound folder root are both the PROD.* data set
            // pattern, on a free port.
            var zos = new XElement("Server", new XElement("ID", "A5TEST01.SVZ"), new XElement("Name", "ZOS Server"),
                new XElement("HostName", "localhost"), new XElement("Port", DirectoryFixture.FreePort()),
                new XElement("Protocol", "IOM"), new XElement("LoginMode", "Fixed"),
                new XElement("BoundFolderRoots", "PROD.*"), new XElement("FolderRoot", "PROD.*"));
            using (var fx = new WorkspaceFixture(zos))
            {
                LocalWorkspaceServer standIn = fx.StandIn("ZOS Server");
                // IsZOS must be set before this server creates any workspace, because
                // LocalWorkspace copies the z/OS host facts into its macro variables in its
                // constructor.
                standIn.IsZOS = true;
                // Each data set name becomes a folder holding CLASS data and a SASBOUND file; its
                // text is "readonly" for PROD.HR, which must show as IsReadOnly.
                foreach (string dsn in new[] { "PROD.SALES.LIB1", "PROD.SALES.LIB2", "PROD.HR" })
                {
                    WriteClass(Path.Combine(standIn.RootFolder, dsn));
                    File.WriteAllText(Path.Combine(standIn.RootFolder, dsn, "SASBOUND"), dsn == "PROD.HR" ? "readonly" : "");
                }
                // PROD.SRC has a member file but no SASBOUND file; it is expected as a PDS folder,
                // not as a bound library.
                Directory.CreateDirectory(Path.Combine(standIn.RootFolder, "PROD.SRC"));
                File.WriteAllText(Path.Combine(standIn.RootFolder, "PROD.SRC", "MEMBER1"), "x");

                Server server = fx["ZOS Server"];
                var root = (BoundFolder)server.BoundFolders["PROD.*"];
                // The name parts after the root form the tree: PROD.SALES.LIB1 gives folder SALES
                // holding library LIB1, and PROD.HR gives library HR right under the root.
                Assert.Equal(new[] { "SALES" }, root.BoundFolders.Cast<BoundFolder>().Select(f => f.Name));
                var hr = (BoundLibrary)root.BoundLibraries["HR"];
                Assert.Equal("PROD.HR", hr.Path);
                Assert.True(hr.IsReadOnly);
                var sales = (BoundFolder)root.BoundFolders["SALES"];
                Assert.Equal(new[] { "LIB1", "LIB2" }, sales.BoundLibraries.Cast<BoundLibrary>().Select(l => l.Name));
                var lib1 = (BoundLibrary)sales.BoundLibraries["LIB1"];
                Assert.False(lib1.IsReadOnly);
                Assert.Equal(new[] { "CLASS", "CLASSV" }, lib1.BoundDatasets.Cast<BoundDataset>().Select(d => d.Name));
                Assert.True(((BoundDataset)lib1.BoundDatasets["CLASS"]).IsIndexed);
                // A library that fails to assign gives its own error and hands its workspace back.
                GARRETRAWorkspace ws = server.GetWorkspace();
                server.ReturnWorkspace(ws);
                // LIB2 is deleted after the workspace is handed back, so listing its data sets has
                // to assign it and fail. The inner message must say it does not exist, and the
                // same workspace must be handed out again.
                Directory.Delete(Path.Combine(standIn.RootFolder, "PROD.SALES.LIB2"), true);
                var lib2 = (BoundLibrary)sales.BoundLibraries["LIB2"];
                Assert.Contains("does not exist", Assert.Throws<SDSException>(() => lib2.BoundDatasets).InnerException.Message);
                Assert.Same(ws, server.GetWorkspace());
                // LIB3 is created after SALES was listed and is expected to appear once
                // sales.Refresh runs.
                WriteClass(Path.Combine(standIn.RootFolder, "PROD.SALES.LIB3"));
                File.WriteAllText(Path.Combine(standIn.RootFolder, "PROD.SALES.LIB3", "SASBOUND"), "");
                sales.Refresh();
                Assert.NotNull(sales.BoundLibraries["LIB3"]);

                // The z/OS server must report the MVS file system, with a top folder at PROD.*
                // whose SRC member lists as a PDS.
                Assert.Equal(Server.eFileSystem.MVS, server.FileSystem);
                Folder top = server.Folder;
                Assert.Equal("PROD.*", top.Path);
                var pds = (Folder)top.Folders["SRC"];
                Assert.Equal(Folder.eType.PDS, pds.Type);
                Assert.Equal(new[] { "MEMBER1" }, pds.Files.Cast<GARRETRA.EC.Directory.Model.File>().Select(f => f.Name));
                // Name validity depends on the server: "member2" must be refused on the z/OS
                // server but accepted on the Workspace Server, while "MEMBER2" must be accepted on
                // z/OS.
                Assert.True(GARRETRA.EC.Directory.Model.File.IsValidName("MEMBER2", server));
                Assert.False(GARRETRA.EC.Directory.Model.File.IsValidName("member2", server));
                Assert.True(GARRETRA.EC.Directory.Model.File.IsValidName("member2", fx["Workspace Server"]));
            }
        }
    }
}
