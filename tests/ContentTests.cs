using System;
using System.IO;
using System.Linq;
using GARRETRA.EC.Directory.Model;
using Tests.Support;
using Xunit;
using File = System.IO.File;

namespace Tests
{
    /// <summary>
    /// The content of metadata documents through the File, DAV and WIP content services.
    /// </summary>
    public class ContentTests
    {
        [Theory]
        [InlineData("File")]
        [InlineData("DAV")]
        public void FolderContentsListsFilesThenFolders(string service)
        {
            using (var dav = new DavServer())
            {
                Directory.CreateDirectory(Path.Combine(dav.Root, "A", "Sub"));
                File.WriteAllText(Path.Combine(dav.Root, "A", "p.egp(Project.EG)"), "x");
                IContentService content = service == "DAV" ? (IContentService)new DAVContentService(new Uri(dav.Url)) : new FileContentService(dav.Root);

                var both = content.FolderContents("/A", eContentType.Both);
                Assert.Equal(new[] { "p.egp(Project.EG)", "Sub" }, both.Select(p => Path.GetFileName(p.TrimEnd('/'))));
                if (service == "DAV")
                    Assert.Equal(new[] { "/A/p.egp(Project.EG)", "/A/Sub/" }, both);
                Assert.Equal(new[] { "Sub" }, content.FolderContents("/A", eContentType.Folders).Select(p => Path.GetFileName(p.TrimEnd('/'))));
                Assert.Throws<DirectoryNotFoundException>(() => content.FolderContents("/none", eContentType.Files));
            }
        }
    }
}
