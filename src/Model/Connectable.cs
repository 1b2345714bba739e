/*
 * Holds the login settings of a directory node that can be connected to, and runs the credential
 * steps around a connection. The XML constructor reads LoginMode, AuthDomain and Options from the
 * node's document, and AuthDomain keeps "DefaultAuth" when it is absent or empty. PreLogin fills
 * in or replaces a Login according to the login mode. To do so it asks the broker's
 * AuthenticationManager for a cached login, a one-time token or a user prompt, and reports whether
 * to go on. PostLogin reads the Login's Result and Status, and saves a successful new or changed
 * login through the same manager when the login's Allowed flags permit.
 */
using System;
using System.Globalization;
using System.Reflection;
using System.Xml;
using log4net;
using GARRETRA.EC.Directory.Metadata;

namespace GARRETRA.EC.Directory.Model
{
    public abstract class Connectable : Base
    {
        /// <summary>
        /// Key used to look up cached logins, and the domain given to the new Login objects that
        /// PreLogin creates.
        /// </summary>
        internal string m_AuthDomain = "DefaultAuth";
        internal string m_Options;
        /// <summary>
        /// Chooses the branch PreLogin takes. Its default is None, the first enum member, which
        /// never prompts.
        /// </summary>
        internal eLoginMode m_LoginMode;
        internal Login m_Login = new Login();

        private static readonly ILog s_Logger = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public enum eLoginMode { None, Cache, Fixed, IWA, OTP, Prompt }

        public eLoginMode LoginMode
        {
            get { return m_LoginMode; }
            set { m_LoginMode = value; }
        }

        protected Connectable()
            : base()
        {
        }
        protected Connectable(string name, string displayName, Base parent, eNodeType nodeType)
            : base(name, displayName, parent, nodeType)
        {
        }
        protected Connectable(string xml, Base parent, eNodeType nodeType)
            : base(xml, parent, nodeType)
        {
            // Only the children of the document's last node are read, and names other than the
            // three below are ignored.
            XmlNodeList childList = m_XML.LastChild.ChildNodes;
            foreach (XmlNode childNode in childList)
            {
                switch (childNode.Name)
                {
                    case "LoginMode":
                        // Parsing ignores case, so "prompt" gives Prompt; a name that matches no
                        // member makes Enum.Parse throw ArgumentException.
                        m_LoginMode = (eLoginMode)Enum.Parse(typeof(eLoginMode), childNode.FirstChild.Value, true);
                        break;
                    case "AuthDomain":
                        // continue moves on to the next child, so an empty element leaves the
                        // "DefaultAuth" default in place.
                        if (childNode.FirstChild == null)
                            continue;
                        m_AuthDomain = childNode.FirstChild.Value;
                        break;
                    case "Options":
                        if (childNode.FirstChild == null)
                            continue;
                        m_Options = childNode.FirstChild.Value;
                        break;
                }

            }
        }

        /// <summary>
        /// Returns false only when the user cancels a prompt, otherwise true. Because login is
        /// passed by ref, the caller's variable may come back pointing at a cached Login or at the
        /// one the prompt returned, not the one passed in.
        /// </summary>
        internal bool PreLogin(ref Login login)
        {
            switch (m_LoginMode)
            {
                // Cache mode prompts again after a failed attempt and skips the prompt after a
                // success. On a first attempt (Result None) it tries the cache before falling back
                // to a prompt.
                case eLoginMode.Cache:
                    switch (login.Result)
                    {
                        case Login.eResult.Failure:
                            login.PromptRequired = true;
                            break;
                        case Login.eResult.Success:
                            login.PromptRequired = false;
                            break;
                        case Login.eResult.None:
                            // Retrieve cached login
                            Login cachedLogin = m_Broker.AuthenticationManager.GetLogin(m_AuthDomain);
                            if (cachedLogin != null)
                            {
                                login = cachedLogin;
                                login.PromptRequired = false;
                                s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Retrieved login: AuthDomain = {0}, User = {1}", m_AuthDomain, login.Userid));
                            }
                            else
                            {
                                // A Login in state New is what lets PostLogin store the
                                // credentials later, if the prompted attempt succeeds and Create
                                // is allowed.
                                login = new Login(m_AuthDomain, Login.eState.New, null, null);
                                login.PromptRequired = true;
                            }
                            break;
                    }
                    break;
                case eLoginMode.OTP:
                    // OTP mode takes the user and password from the token and never prompts.
                    AuthToken token = m_Broker.AuthenticationManager.GetOTP(null);
                    login.Userid = token.User;
                    login.Password = token.Password;
                    login.PromptRequired = false;
                    break;
                case eLoginMode.Prompt:
                    // Prompt mode asks on every call unless the previous attempt succeeded,
                    // including a first call whose Result is still None.
                    login.PromptRequired = !(login.Result == Login.eResult.Success);
                    break;
                case eLoginMode.None:
                case eLoginMode.Fixed:
                case eLoginMode.IWA:
                    // These modes need nothing from the user at this point.
                    login.PromptRequired = false;
                    break;
                default:
                    var ex = new InvalidOperationException("Unexpected login mode");
                    ex.Data["m_LoginMode"] = m_LoginMode;
                    throw ex;
            }

            if (login.PromptRequired)
            {
                // The prompt returns a Login that replaces the caller's. The node's Name and
                // runtime type name are passed to it.
                login = m_Broker.AuthenticationManager.PromptLogin(Name, GetType().Name, login);
                if (login.Status == Login.eState.Canceled)
                {
                    s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Prompted login: AuthDomain = {0}, Canceled by user", m_AuthDomain));
                    return false;
                }
                else
                {
                    s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "  Prompted login: AuthDomain = {0}, User = {1}", m_AuthDomain, login.Userid));
                    return true;
                }
            }
            else
            {
                return true;
            }
        }

        /// <summary>
        /// Expects login.Result to hold the outcome of the attempt. Only a success stores anything:
        /// a New login needs the Create flag and a Modified one the Update flag, while Existing
        /// logins change nothing.
        /// </summary>
        internal void PostLogin(ref Login login)
        {
            try
            {
                switch (login.Result)
                {
                    case Login.eResult.Success:
                        switch (login.Status)
                        {
                            case Login.eState.New:
                                // Allowed is a set of flags, so the test passes whenever Create is
                                // among its bits, whatever else is set.
                                if ((login.Allowed & Login.eOperations.Create) != 0)
                                {
                                        m_Broker.AuthenticationManager.PutLogin(login);
                                        s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "Creating login: AuthDomain = {0}, User = {1}", m_AuthDomain, login.Userid));
                                    
                                }
                                break;
                            case Login.eState.Modified:
                                if ((login.Allowed & Login.eOperations.Update) != 0)
                                {
                                        m_Broker.AuthenticationManager.PutLogin(login);
                                        s_Logger.Info(String.Format(CultureInfo.InvariantCulture, "Updating login: AuthDomain = {0}, User = {1}", m_AuthDomain, login.Userid));
                                    
                                }
                                break;
                        }
                        break;
                    case Login.eResult.Failure:
                        switch (login.Status)
                        {
                            case Login.eState.New:
                                break;
                            case Login.eState.Existing:
                                break;
                            case Login.eState.Modified:
                                break;
                        }
                        break;
                    default:
                        var ex = new InvalidOperationException("Unexpected login result");
                        ex.Data["login.Result"] = login.Result;
                        throw ex;
                }

            }
            catch
            {
            }
        }



    }
}
