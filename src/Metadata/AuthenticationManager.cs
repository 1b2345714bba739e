using System;
using System.Globalization;
using Microsoft.Web.Services3.Design;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// The signed-in user's stored logins, prompts and one-time passwords.
    /// </summary>
    public class AuthenticationManager
    {
        private readonly OMSProvider m_Provider;

        public event EventHandler<LoginEventArgs> LoginRequired;

        public AuthenticationManager(OMSProvider provider)
        {
            m_Provider = provider;
        }

        /// <summary>
        /// The user's stored login for an authentication domain, or null when there is none.
        /// </summary>
        public Login GetLogin(string authDomain)
        {
            string userid, password;
            if (!m_Provider.Session.GetLogin(authDomain, out userid, out password))
                return null;
            return new Login(authDomain, Login.eState.Existing, userid, password)
            {
                Origin = Login.eOrigin.Metadata,
                Allowed = Login.eOperations.Create | Login.eOperations.Update | Login.eOperations.Delete
            };
        }

        /// <summary>
        /// Stores the login as the user's login for its authentication domain.
        /// </summary>
        public void PutLogin(Login login)
        {
            m_Provider.Session.PutLogin(login.AuthDomain, login.Userid, login.Password);
            login.Status = Login.eState.Existing;
        }

        /// <summary>
        /// Removes the user's stored login for the login's authentication domain, if any.
        /// </summary>
        public void DeleteLogin(Login login)
        {
            if (login != null && login.AuthDomain != null)
                m_Provider.Session.DeleteLogin(login.AuthDomain);
        }

        /// <summary>
        /// Asks the host, through LoginRequired, for a user id and password to reach the named
        /// object. No handler, or a null User, cancels.
        /// </summary>
        public Login PromptLogin(string name, string typeName, Login login)
        {
            LoginEventArgs lea = new LoginEventArgs
            {
                AuthDomain = login.AuthDomain,
                Message = string.Format(CultureInfo.InvariantCulture, "Login required for {0} {1}", typeName, name),
                User = login.Userid
            };
            EventHandler<LoginEventArgs> handler = LoginRequired;
            if (handler == null)
                lea.User = null;
            else
                handler(this, lea);

            if (lea.User == null)
                return new Login(login.AuthDomain, Login.eState.Canceled, null, null);

            // A prompt for a stored login changes it; any other gives a new one.
            bool stored = login.Status == Login.eState.Existing || login.Status == Login.eState.Modified;
            return new Login(login.AuthDomain, stored ? Login.eState.Modified : Login.eState.New, lea.User, lea.Password)
            {
                Origin = Login.eOrigin.Prompt,
                Allowed = Login.eOperations.Create | Login.eOperations.Update
            };
        }

        /// <summary>
        /// A one-time password for the user, which a workspace server accepts once.
        /// </summary>
        public AuthToken GetOTP(string target)
        {
            return new AuthToken(m_Provider.UserName, m_Provider.Session.IssueOneTimePassword());
        }

        /// <summary>
        /// The user's credential for a web service call: the user and a one-time password.
        /// </summary>
        public PolicyAssertion GetSecurityAssertion()
        {
            AuthToken token = GetOTP(null);
            return new UsernameTokenAssertion(token.User, token.Password);
        }
    }

    /// <summary>
    /// A web service policy that sends a user name and password.
    /// </summary>
    public class UsernameTokenAssertion : PolicyAssertion
    {
        public UsernameTokenAssertion(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; private set; }
        public string Password { get; private set; }
    }
}
