using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;

namespace GARRETRA.EC.Utilities
{
    /// <summary>
    /// Diagnostic message receiver: raises MessageReceived, with the DMRMessage as sender, for each
    /// message sent to its name from any process on this machine. The channel is a folder per
    /// receiver name under the system temp folder, holding a mailbox per listening process (named
    /// by its id): a sender (DMR.Send) drops the message as a file into each living process's
    /// mailbox, and each receiver, which looks every c_Poll milliseconds, reads and deletes it.
    /// With the Application scope one receiver of a name listens per application: a newer one
    /// takes over.
    /// </summary>
    public class DMR
    {
        public enum eScope
        {
            Application
        }

        private const int c_Poll = 200;
        private const string c_Extension = ".msg";
        private static readonly Dictionary<string, DMR> s_Listening = new Dictionary<string, DMR>(StringComparer.OrdinalIgnoreCase);
        private static readonly log4net.ILog s_Logger = log4net.LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        private readonly string m_Name;
        private readonly string m_Mailbox;
        private Timer m_Timer;

        public event EventHandler MessageReceived;

        public DMR(string name, eScope scope, bool fStart)
        {
            m_Name = name;
            m_Mailbox = Path.Combine(NamePath(name), Process.GetCurrentProcess().Id.ToString(System.Globalization.CultureInfo.InvariantCulture));
            System.IO.Directory.CreateDirectory(m_Mailbox);
            if (fStart)
                Start();
        }

        /// <summary>
        /// Sends a message to every listening receiver of a name, from this process or any other.
        /// </summary>
        public static void Send(string name, string text)
        {
            string[] mailboxes = System.IO.Directory.Exists(NamePath(name)) ? System.IO.Directory.GetDirectories(NamePath(name)) : new string[0];
            foreach (string mailbox in mailboxes)
            {
                int id;
                try
                {
                    if (!int.TryParse(Path.GetFileName(mailbox), out id) || !IsRunning(id))
                    {
                        // The receiving process is gone, so is its mailbox.
                        System.IO.Directory.Delete(mailbox, true);
                        continue;
                    }
                    string file = Path.Combine(mailbox, string.Format(System.Globalization.CultureInfo.InvariantCulture,
                        "{0:D20}-{1:N}", DateTime.UtcNow.Ticks, Guid.NewGuid()));
                    // Written under another name first, so the receiver never reads half a message.
                    System.IO.File.WriteAllText(file + ".tmp", text, Encoding.UTF8);
                    System.IO.File.Move(file + ".tmp", file + c_Extension);
                }
                catch (IOException ex)
                {
                    // Another sender removed the mailbox of a process that ended meanwhile.
                    s_Logger.Info("Skipping diagnostic mailbox " + mailbox, ex);
                }
            }
        }

        private static bool IsRunning(int id)
        {
            try
            {
                return !Process.GetProcessById(id).HasExited;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        private static string NamePath(string name)
        {
            return Path.Combine(Path.GetTempPath(), "GARRETRA.EC.DMR", name);
        }

        private void Start()
        {
            lock (s_Listening)
            {
                DMR previous;
                if (s_Listening.TryGetValue(m_Name, out previous))
                    previous.m_Timer.Dispose();
                s_Listening[m_Name] = this;
                m_Timer = new Timer(OnPoll, null, 0, Timeout.Infinite);
            }
        }

        private void OnPoll(object state)
        {
            try
            {
                string[] files = System.IO.Directory.GetFiles(m_Mailbox, "*" + c_Extension);
                Array.Sort(files, StringComparer.Ordinal);
                foreach (string file in files)
                {
                    lock (s_Listening)
                        if (s_Listening[m_Name] != this)
                            return;
                    string text = System.IO.File.ReadAllText(file, Encoding.UTF8);
                    System.IO.File.Delete(file);
                    EventHandler handler = MessageReceived;
                    if (handler != null)
                        handler(new DMRMessage(text), EventArgs.Empty);
                }
            }
            catch (Exception ex)
            {
                s_Logger.Warn("Reading diagnostic messages for " + m_Name + " failed.", ex);
            }
            lock (s_Listening)
                if (s_Listening[m_Name] == this)
                    m_Timer.Change(c_Poll, Timeout.Infinite);
        }
    }

    /// <summary>
    /// A message a DMR received.
    /// </summary>
    public class DMRMessage
    {
        internal DMRMessage(string text)
        {
            Text = text;
        }

        public string Text { get; private set; }
    }
}
