/*
 * Checks that the broker reports a server's connection changes through StateChanged, in order,
 * with that server as the sender.
 */
using System.Collections.Generic;
using GARRETRA.EC.Directory.Model;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Connecting and disconnecting a server raise Broker.StateChanged with the server.
    /// </summary>
    public class NoticeTests
    {
        [Fact]
        public void ConnectingAndDisconnectingAServerRaiseStateChanged()
        {
            using (var fx = new WorkspaceFixture())
            {
                Server server = fx["Workspace Server"];
                var changes = new List<bool>();
                // Only events from this server are recorded, each as the value of IsConnected at
                // that moment.
                fx.Broker.StateChanged += (sender, e) => { if (sender == server) changes.Add(server.IsConnected); };

                // Getting and returning a workspace connects the server once, and the single entry
                // shows that the return raised no further change.
                server.ReturnWorkspace(server.GetWorkspace());
                Assert.Equal(new[] { true }, changes);
                server.Disconnect();
                Assert.Equal(new[] { true, false }, changes);
            }
        }
    }
}
