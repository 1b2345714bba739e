using System;
using Microsoft.Web.Services3.Design;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// The signed-in user's stored logins, prompts and one-time passwords.
    /// </summary>
    public class AuthenticationManager
    {
        public event EventHandler<LoginEventArgs> LoginRequired;

        public AuthenticationManager(OMSProvider provider)
        {
        }

        public Login GetLogin(string authDomain) { throw new NotImplementedException("issue 4: AuthenticationManager.GetLogin"); }
        public void PutLogin(Login login) { throw new NotImplementedException("issue 4: AuthenticationManager.PutLogin"); }
        public void DeleteLogin(Login login) { throw new NotImplementedException("issue 4: AuthenticationManager.DeleteLogin"); }
        public Login PromptLogin(string authDomain, string message, Login login) { throw new NotImplementedException("issue 4: AuthenticationManager.PromptLogin"); }
        public AuthToken GetOTP(string target) { throw new NotImplementedException("issue 4: AuthenticationManager.GetOTP"); }
        public PolicyAssertion GetSecurityAssertion() { throw new NotImplementedException("issue 4: AuthenticationManager.GetSecurityAssertion"); }
    }
}
