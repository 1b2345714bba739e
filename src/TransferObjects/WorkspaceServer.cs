using GARRETRA.EC.Utilities.RMP;

namespace GARRETRA.EC.Directory.TransferObjects
{
    [Remotable()]
    public class WorkspaceServer : Base
    {
        /// <summary>
        /// Default parameterless constructor needed for RMP serialization.
        /// </summary>
        internal WorkspaceServer()
        {
        }

        /// <summary>
        /// Internal-only constructor.
        /// </summary>
        /// <param name="server"></param>
        internal WorkspaceServer(Model.Server server)
            : base(server)
        {
            // The host name is copied once, when the object is built, and does not follow later
            // changes to the server.
            HostName = server.HostName;
        }

        [Callable()]
        public string HostName
        {
            get;
            internal set;
        }
    }
}
