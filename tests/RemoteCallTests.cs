/*
 * Checks DirectoryService in both modes. Given a proxy callback, each call returns null and its
 * result reaches the callback as XML: a Result or Fault element naming the method. Without a
 * callback, results are returned and exceptions are thrown directly.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Xml.Linq;
using GARRETRA.EC.Directory;
using GARRETRA.EC.Directory.Metadata;
using Xunit;

namespace Tests
{
    /// <summary>
    /// A host that hands DirectoryService a proxy call gets every result through it, serialized.
    /// </summary>
    public class RemoteCallTests
    {
        /// <summary>
        /// Stands in for the host. Each message is parsed and queued, and Next waits up to 30
        /// seconds for the next one, failing the test if none comes.
        /// </summary>
        private sealed class Host
        {
            private readonly BlockingCollection<XElement> m_Messages = new BlockingCollection<XElement>();

            public void ProxyCall(string message, Action<string> hostError)
            {
                m_Messages.Add(XElement.Parse(message));
            }

            public XElement Next()
            {
                XElement message;
                Assert.True(m_Messages.TryTake(out message, TimeSpan.FromSeconds(30)), "no message reached the host");
                return message;
            }
        }

        [Fact]
        public void WithAProxyCallResultsAndFaultsReachTheHostSerialized()
        {
            using (var fixture = new WorkspaceFixture())
            {
                Host host = new Host();
                using (var service = new DirectoryService(host.ProxyCall))
                {
                    // The result of Login carries the signed-in user name as its String child.
                    Assert.Null(service.Login(DirectoryFixture.Host, fixture.Directory.Port, DirectoryFixture.User, DirectoryFixture.Password));
                    XElement login = host.Next();
                    Assert.Equal("Result", login.Name.LocalName);
                    Assert.Equal("Login", (string)login.Attribute("method"));
                    Assert.Equal(DirectoryFixture.User, (string)login.Element("String"));

                    Assert.Null(service.GetWorkspaceServers());
                    XElement servers = host.Next().Element("Array");
                    Assert.Equal("WorkspaceServer", (string)servers.Attribute("type"));
                    // An Array carries the element type, and each Object carries its type and its
                    // values as named Property elements, which are read here through Property.
                    XElement local = servers.Elements("Object").Single(o => Property(o, "Name") == "local");
                    Assert.Equal("WorkspaceServer", (string)local.Attribute("type"));
                    Assert.NotNull(local.Elements("Property").SingleOrDefault(p => (string)p.Attribute("name") == "HostName"));

                    Assert.Null(service.GetConnectionProperties());
                    // A null name reads the result's own String child, which here is text holding
                    // a UserID element with the user name.
                    string properties = Property(host.Next(), null);
                    Assert.Contains("<UserID>" + DirectoryFixture.User + "</UserID>", properties);

                    Assert.Null(service.GetUserLibraryName("Workspace Server"));
                    string userLibrary = Property(host.Next(), null);
                    Assert.False(string.IsNullOrEmpty(userLibrary));

                    Assert.Null(service.GetLibraries("Workspace Server"));
                    XElement libraries = host.Next().Element("Array");
                    Assert.Equal("Library", (string)libraries.Attribute("type"));
                    Assert.Contains(libraries.Elements("Object"), l => Property(l, "Name") == "Sample Data");

                    Assert.Null(service.GetDatasets("Workspace Server", userLibrary));
                    Assert.Equal("Dataset", (string)host.Next().Element("Array").Attribute("type"));

                    // An unknown server comes back as a Fault rather than a thrown exception. The
                    // Fault holds the exception's full type name and a message naming the server.
                    Assert.Null(service.GetLibraries("no such server"));
                    XElement fault = host.Next();
                    Assert.Equal("Fault", fault.Name.LocalName);
                    Assert.Equal("GetLibraries", (string)fault.Attribute("method"));
                    Assert.Equal(typeof(ArgumentException).FullName, (string)fault.Attribute("type"));
                    Assert.Contains("no such server", fault.Value);

                    Assert.Null(service.GetCommentManager());
                    // The type of this Object uses the class's short name, unlike the Fault's type
                    // attribute, which uses the full name.
                    Assert.Equal(typeof(CommentManager).Name, (string)host.Next().Element("Object").Attribute("type"));
                }
            }
        }

        /// <summary>
        /// With no callback, a DirectoryFixture alone is enough: values come back from the calls,
        /// and the ArgumentException reaches the caller.
        /// </summary>
        [Fact]
        public void WithoutAProxyCallResultsReturnInline()
        {
            using (var fixture = new DirectoryFixture())
            {
                Assert.Contains(fixture.Service.GetWorkspaceServers(), s => s.Name == "Workspace Server");
                Assert.NotNull(fixture.Service.GetCommentManager());
                Assert.Throws<ArgumentException>(() => fixture.Service.GetLibraries("no such server"));
            }
        }

        /// <summary>
        /// Reads the String child of the result itself when name is null, or else of the single
        /// Property with that name. Single throws if there is no such Property or more than one,
        /// and a missing String element gives null.
        /// </summary>
        private static string Property(XElement result, string name)
        {
            XElement value = name == null ? result.Element("String")
                : result.Elements("Property").Single(p => (string)p.Attribute("name") == name).Element("String");
            return (string)value;
        }
    }
}
