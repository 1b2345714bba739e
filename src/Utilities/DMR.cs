using System;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Diagnostic message receiver: raises MessageReceived, with the DMRMessage as sender, for each
    /// message sent to its name from another process on this machine.
    /// </summary>
    public class DMR
    {
        public enum eScope
        {
            Application
        }

        public event EventHandler MessageReceived;

        public DMR(string name, eScope scope, bool start)
        {
            throw new NotImplementedException("issue 3: DMR");
        }
    }

    public class DMRMessage
    {
        public string Text { get; private set; }
    }
}
