/*
 * Carries a workspace timeout notification: the timeout, the server and workspace involved, and an
 * Action that handlers set to Block, Wait or Abandon.
 */
using System;

namespace GARRETRA.EC.Directory.Model
{
	public class WorkspaceTimeoutEventArgs : EventArgs
	{
        public enum eActions
        {
            Block = 0,
            Wait = 1,
            Abandon = 2
        }
        
        public WorkspaceTimeoutEventArgs() : base()
		{
		}

        public int Timeout
        {
            get; set;
        }
		public eActions Action
        {
            get; set;
        }
		public Server Server
        {
            get; set;
        }
		public GARRETRAWorkspace Workspace
        {
            get; set;
        }
	}
}
