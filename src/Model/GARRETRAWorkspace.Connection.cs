using System;
using GARRETRA.EC.Utilities;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// The half of GARRETRAWorkspace that opens and closes it.
    /// </summary>
    public partial class GARRETRAWorkspace
    {
        internal GARRETRAWorkspace(GARRETRA.IWorkspace iWS, ePriority priority, Server server)
        {
            throw new NotImplementedException("issue 5: GARRETRAWorkspace");
        }

        private GARRETRA.IFileService IFileService
        {
            get { throw new NotImplementedException("issue 5: GARRETRAWorkspace.IFileService"); }
        }

        protected virtual void Dispose(bool disposing)
        {
            throw new NotImplementedException("issue 5: GARRETRAWorkspace.Dispose");
        }
    }
}
