/*
 * Drives Server objects from a WorkspaceFixture against local workspace servers whose RootFolder
 * is a real directory. Each test then checks effects on disk and on the server's OpenWorkspaces
 * count. LoginRequired and WorkspaceTimeout handlers are attached to fx.Directory.Service before a
 * workspace is requested, because GetWorkspace and ReturnWorkspace consult them. The usual order
 * is GetWorkspace then ReturnWorkspace, after which the Server reports itself connected with its
 * properties filled. Every test disposes its fixture at the end.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using GARRETRA;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Metadata;
using GARRETRA.EC.Directory.Model;
using GARRETRA.EC.Utilities;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    public class WorkspaceTests
    {
        /// <summary>
        /// Adds a LoginRequired handler that fills both user and password. Handlers added with +=
        /// accumulate, so a later handler in the same test runs after this one.
        /// </summary>
        private static void Answer(WorkspaceFixture fx, string user, string password)
        {
            fx.Directory.Service.LoginRequired += (s, e) => { e.User = user; e.Password = password; };
        }

        /// <summary>
        /// Polls up to 100 times at 50 ms intervals, about five seconds in all. It returns the
        /// condition's final value, so a timeout shows up as false rather than as an exception.
        /// </summary>
        private static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 100 && !condition(); i++)
                Thread.Sleep(50);
            return condition();
        }

        /// <summary>
        /// Each name selects one login mode. ann means the answered credentials are used; null
        /// means ServerUserID must equal Environment.UserName.
        /// </summary>
        [Theory]
        [InlineData("Workspace Server", "ann")]
        [InlineData("Prompt Server", "ann")]
        [InlineData("Fixed Server", null)]
        [InlineData("OTP Server", "ann")]
        [InlineData("IWA Server", null)]
        [InlineData("local", null)]
        public void ConnectsWithEachLoginMode(string name, string user)
        {
            using (var fx = new WorkspaceFixture())
            {
                Answer(fx, DirectoryFixture.User, DirectoryFixture.Password);
                Server server = fx[name];
                // One borrow and return is enough to connect and to fill the properties checked
                // below.
                server.ReturnWorkspace(server.GetWorkspace());
                Assert.True(server.IsConnected);
                Assert.Equal(user ?? Environment.UserName, server.ServerUserID);
                Assert.Equal(Server.eFileSystem.Unix, server.FileSystem);
                Assert.Equal('/', server.PathDelimiter);
                Assert.Equal("UTF-8", server.Encoding);
                // The version must match what that server itself reports.
                Assert.Equal(fx.StandIn(name).Version, server.GARRETRAVersion);
                Assert.Equal(TimeSpan.Zero, server.TimeOffset);
                // Two workspaces remain open on the server after the single return.
                Assert.Equal(2, fx.StandIn(name).OpenWorkspaces.Length);
            }
        }

        [Fact]
        public void PromptCancelAndRefusedLogins()
        {
            using (var fx = new WorkspaceFixture())
            {
                Server server = fx["Prompt Server"];
                // No LoginRequired handler is attached yet, and the request fails as UserCancel.
                Assert.Equal(eErrorCode.UserCancel, Assert.Throws<SDSException>(() => server.GetWorkspace()).ErrorCode);

                Answer(fx, DirectoryFixture.User, "wrong");
                Assert.Equal(eErrorCode.Authentication, Assert.Throws<SDSException>(() => server.GetWorkspace()).ErrorCode);
                // The same credentials are refused without asking the server again.
                var again = Assert.Throws<SDSException>(() => server.GetWorkspace());
                Assert.Equal(eErrorCode.Connection, again.ErrorCode);
                // The refusal arrives as a Connection error wrapping an InvalidOperationException,
                // not as a fresh Authentication error.
                Assert.IsType<InvalidOperationException>(again.InnerException);
                Assert.False(server.IsConnected);

                // ResetLogin clears the remembered result back to None, so the next GetWorkspace
                // asks for credentials again.
                server.ResetLogin();
                Assert.Equal(Login.eResult.None, server.m_Login.Result);
                // Handlers run in the order added: the earlier one sets the user and the wrong
                // password, and this one then overwrites only the password.
                fx.Directory.Service.LoginRequired += (s, e) => e.Password = DirectoryFixture.Password;
                server.ReturnWorkspace(server.GetWorkspace());
                Assert.True(server.IsConnected);
            }
        }

        [Fact]
        public void UserLibraryIsTheScratchFolder()
        {
            using (var fx = new WorkspaceFixture())
            {
                // The name is asked for before the Server object is fetched, and it must later
                // match that server's UserLibrary.
                string name = fx.Directory.Service.GetUserLibraryName("Workspace Server");
                Server server = fx["Workspace Server"];
                Assert.True(server.SupportsPooling);
                Assert.True(Directory.Exists(server.UserFolder.Path));
                Assert.Equal(name, server.UserLibrary.Name);
                Assert.Equal(server.UserFolder.Path, server.UserLibrary.Path);
                Assert.StartsWith("UL", name);
                // The same library must also be reachable through Libraries under that name, with
                // the UserFolder path.
                Assert.Equal(server.UserFolder.Path, ((Library)server.Libraries[name]).Path);
                // An unknown server name throws ArgumentException.
                Assert.Throws<ArgumentException>(() => fx.Directory.Service.GetUserLibraryName("No Server"));
            }
        }

        [Fact]
        public void FolderListsFilesAndFoldersOnDisk()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                // The files are written straight to disk before the server is fetched, so the
                // listing must come from the disk.
                Directory.CreateDirectory(Path.Combine(root, "docs"));
                File.WriteAllText(Path.Combine(root, "docs", "c.txt"), "12345");
                File.WriteAllBytes(Path.Combine(root, "b.bin"), new byte[1000]);

                Server server = fx["Workspace Server"];
                Folder folder = server.Folder;
                Assert.Equal(root, folder.Path);
                // Only docs is a folder; b.bin appears under Files.
                Assert.Equal(new[] { "docs" }, folder.Folders.Cast<Folder>().Select(f => f.Name));
                var bin = (GARRETRA.EC.Directory.Model.File)folder.Files["b.bin"];
                Assert.Equal(1000, bin.Size);
                // LastModified is the disk write time shifted by the server's TimeOffset, which
                // the connect test expects to be zero.
                Assert.Equal(File.GetLastWriteTime(Path.Combine(root, "b.bin")) + server.TimeOffset, bin.LastModified);

                // The full name steps through Folder, Folders/docs and Files/c.txt, the same
                // collection properties the model exposes.
                var c = (GARRETRA.EC.Directory.Model.File)fx.Broker.GetObject("SDS://Servers/Workspace Server/Folder/Folders/docs/Files/c.txt");
                Assert.Equal(5, c.Size);
                Assert.Equal(Path.Combine(root, "docs", "c.txt"), c.Path);
            }
        }

        [Fact]
        public void CreateRenameAndDeleteChangeTheDisk()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Directory.CreateDirectory(Path.Combine(root, "new"));
                Folder top = fx["Workspace Server"].Folder;
                // A folder named new already exists, so CreateChildFolder returns the next free
                // name, new (2), and creates that directory.
                Assert.Equal("new (2)", top.CreateChildFolder("new"));
                Assert.True(Directory.Exists(Path.Combine(root, "new (2)")));

                var child = (Folder)top.Folders["new"];
                var file = child.CreateFile("f.txt");
                Assert.Equal(0, file.Size);
                Assert.True(File.Exists(Path.Combine(root, "new", "f.txt")));
                // Setting Name alone leaves the disk untouched; Update performs the rename.
                file.Name = "g.txt";
                file.Update();
                Assert.True(File.Exists(Path.Combine(root, "new", "g.txt")));
                fx.Broker.DeleteObject(file);
                Assert.False(File.Exists(Path.Combine(root, "new", "g.txt")));
                child.Name = "renamed";
                child.Update();
                Assert.True(Directory.Exists(Path.Combine(root, "renamed")));

                var created = (Folder)fx["Workspace Server"].Folder.Folders["new (2)"];
                fx.Broker.DeleteObject(created);
                Assert.False(Directory.Exists(Path.Combine(root, "new (2)")));
                // Deleting through the Broker removes the directory, and a second Delete on the
                // same object then fails as GARRETRAOperation.
                Assert.Equal(eErrorCode.GARRETRAOperation, Assert.Throws<SDSException>(() => created.Delete()).ErrorCode);
            }
        }

        // Refresh lists the server again, also inside CreateFile
        [Fact]
        public void RefreshReadsTheServerAgain()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Folder top = fx["Workspace Server"].Folder;
                Assert.Null(top.Files["late.txt"]);
                File.WriteAllText(Path.Combine(root, "late.txt"), "x");
                // Refresh rereads the directory, so a file written directly to disk after the
                // first listing becomes visible.
                top.Refresh();
                Assert.NotNull(top.Files["late.txt"]);
                Assert.NotNull(top.CreateFile("a.txt"));
                Assert.NotNull(top.CreateFile("b.txt"));
            }
        }

        // A second rename starts from the name the first one gave
        [Fact]
        public void RenamingTwiceRenamesFromTheLastName()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Directory.CreateDirectory(Path.Combine(root, "a"));
                File.WriteAllText(Path.Combine(root, "jan.txt"), "x");
                Folder top = fx["Workspace Server"].Folder;
                // A file and a folder are renamed in the same loop so that both kinds are covered.
                Base file = (Base)top.Files["jan.txt"], folder = (Base)top.Folders["a"];
                foreach (string name in new[] { "1", "2" })
                {
                    file.Name = name + ".txt";
                    file.Update();
                    folder.Name = name;
                    folder.Update();
                }
                // Only the second names exist, which shows the second Update renamed 1.txt and 1,
                // not the original names.
                Assert.True(File.Exists(Path.Combine(root, "2.txt")));
                Assert.True(Directory.Exists(Path.Combine(root, "2")));
            }
        }

        // A renamed folder works on its new path
        [Fact]
        public void RenamedFolderTakesItsNewPath()
        {
            using (var fx = new WorkspaceFixture())
            {
                string root = fx.StandIn("Workspace Server").RootFolder;
                Directory.CreateDirectory(Path.Combine(root, "old"));
                var folder = (Folder)fx["Workspace Server"].Folder.Folders["old"];
                folder.Name = "new";
                folder.Update();
                // Path follows the new name right after Update, and a file created afterwards
                // lands in the renamed directory.
                Assert.Equal(Path.Combine(root, "new"), folder.Path);
                Assert.NotNull(folder.CreateFile("f.txt"));
                Assert.True(File.Exists(Path.Combine(root, "new", "f.txt")));
            }
        }

        [Theory]
        [InlineData(Server.eTransferMode.Binary)]
        [InlineData(Server.eTransferMode.Text)]
        public void TransfersKeepTheContent(Server.eTransferMode mode)
        {
            using (var fx = new WorkspaceFixture())
            {
                Server source = fx["Workspace Server"], dest = fx["Fixed Server"];
                string local = Path.Combine(fx.Root, "local.dat");
                // The binary content is 100000 bytes of i*7 wrapped to a byte, which runs through
                // all byte values. The text content is 5000 lines, each ending in a newline.
                byte[] content = mode == Server.eTransferMode.Binary
                    ? Enumerable.Range(0, 100000).Select(i => (byte)(i * 7)).ToArray()
                    : System.Text.Encoding.UTF8.GetBytes(string.Concat(Enumerable.Range(0, 5000).Select(i => "line " + i + "\n")));
                File.WriteAllBytes(local, content);
                Func<string, string> text = p => File.ReadAllText(p);
                // temp reads a returned temporary file and then deletes it, so no temporary files
                // remain in the fixture.
                Func<string, string> temp = p => { string t = text(p); File.Delete(p); return t; };

                string remote = Path.Combine(fx.StandIn("Workspace Server").RootFolder, "put.dat");
                source.PutFile(remote, local, mode);
                // PutFile must store the bytes exactly, whichever mode is used.
                Assert.Equal(content, File.ReadAllBytes(remote));
                string back = Path.Combine(fx.Root, "back.dat");
                source.GetFile(remote, back, mode);
                Assert.Equal(text(local), text(back));
                Assert.Equal(text(local), temp(source.GetTempFile(remote, mode, "dat")));
                // Passing 2 keeps the first two lines; in text mode they come back joined by \r\n
                // with no trailing break. The extension is given here with a leading dot, whereas
                // GetTempFile got dat without one.
                string partial = temp(source.GetTempPartialFile(remote, mode, ".dat", 2));
                if (mode == Server.eTransferMode.Text)
                    Assert.Equal("line 0\r\nline 1", partial);

                // PutTempFile returns a fileref, and PathFromFileref turns it back into the file's
                // path on the server.
                string fileref = source.PutTempFile(local, mode);
                Assert.Equal(content, File.ReadAllBytes(source.PathFromFileref(fileref)));

                string copied = Path.Combine(fx.StandIn("Fixed Server").RootFolder, "copy.dat");
                // TransferFile copies the source server's remote file to a path on the destination
                // server.
                dest.TransferFile(copied, source, remote, mode);
                Assert.Equal(content, File.ReadAllBytes(copied));
                // Fetching a file that does not exist raises SDSException.
                Assert.Throws<SDSException>(() => source.GetFile(remote + ".missing", back, mode));
            }
        }

        [Theory]
        [InlineData(WorkspaceTimeoutEventArgs.eActions.Abandon, true)]
        [InlineData(WorkspaceTimeoutEventArgs.eActions.Wait, false)]
        public void ExpiryAsksWorkspaceTimeout(WorkspaceTimeoutEventArgs.eActions action, bool closed)
        {
            using (var fx = new WorkspaceFixture())
            {
                WorkspaceTimeoutEventArgs asked = null;
                // The handler picks the action under test and keeps the arguments for the checks
                // below.
                fx.Directory.Service.WorkspaceTimeout += (s, e) => { e.Action = action; asked = e; };
                Server server = fx["Workspace Server"];
                GARRETRAWorkspace ws = server.GetWorkspace();
                var iws = (LocalWorkspace)ws.Workspace;
                // Lifetime is set before the workspace is returned, so it expires soon after and
                // raises WorkspaceTimeout with Timeout 100.
                ws.Lifetime = 100;
                server.ReturnWorkspace(ws);

                Assert.True(WaitFor(() => asked != null));
                Assert.Same(server, asked.Server);
                Assert.Same(ws, asked.Workspace);
                Assert.Equal(100, asked.Timeout);
                // With Abandon the LocalWorkspace closes, possibly after the event has fired,
                // hence the wait; with Wait it stays open.
                Assert.Equal(closed, closed ? WaitFor(() => iws.IsClosed) : iws.IsClosed);
                Assert.Equal(closed ? eState.Destroyed : eState.Saved, ws.Status);
                // After Wait the workspace stays Saved, and the next GetWorkspace hands out that
                // same one; after Abandon it is Destroyed and a different one is given.
                Assert.Equal(!closed, server.GetWorkspace() == ws);
            }
        }

        [Theory]
        [InlineData("ReleasePool")]
        [InlineData("Disconnect")]
        [InlineData("Dispose")]
        [InlineData("LoginAs")]
        public void ReleaseDisconnectAndDisposeCloseWorkspaces(string how)
        {
            using (var fx = new WorkspaceFixture())
            {
                Server server = fx["Workspace Server"];
                // One borrow and return leaves two workspaces open on the server.
                server.ReturnWorkspace(server.GetWorkspace());
                LocalWorkspaceServer standIn = fx.StandIn("Workspace Server");
                Assert.Equal(2, standIn.OpenWorkspaces.Length);
                if (how == "LoginAs") // signing in again disposes the earlier sign-in's servers
                    fx.Directory.Service.LoginAs(DirectoryFixture.OtherUser, DirectoryFixture.Host, fx.Directory.Port,
                        DirectoryFixture.TrustUser, DirectoryFixture.TrustPassword);
                else
                    typeof(Server).GetMethod(how, Type.EmptyTypes).Invoke(server, null);
                // ReleasePool leaves one workspace open, and the other ways close both. Only
                // Disconnect leaves the server reporting itself not connected.
                Assert.Equal(how == "ReleasePool" ? 1 : 0, standIn.OpenWorkspaces.Length);
                Assert.Equal(how != "Disconnect", server.IsConnected);
            }
        }
    }
}
