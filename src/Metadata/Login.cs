using System;

namespace GARRETRA.EC.Directory.Metadata
{
    /// <summary>
    /// A user id and password for an authentication domain, and what became of using it.
    /// </summary>
    public class Login
    {
        public enum eResult { None, Success, Failure }
        public enum eState { New, Existing, Modified, Canceled }
        [Flags]
        public enum eOperations { None = 0, Create = 1, Update = 2, Delete = 4 }
        public enum eOrigin { Metadata, Prompt }

        public Login()
        {
        }

        public Login(string authDomain, eState status, string userid, string password)
        {
            AuthDomain = authDomain;
            Status = status;
            Userid = userid;
            Password = password;
        }

        public string AuthDomain { get; set; }
        public string Userid { get; set; }
        public string Password { get; set; }
        public bool PromptRequired { get; set; }
        public eResult Result { get; set; }
        public eState Status { get; set; }
        public eOperations Allowed { get; set; }
        public eOrigin Origin { get; set; }
    }

    /// <summary>
    /// A one-time credential.
    /// </summary>
    public class AuthToken
    {
        public AuthToken(string user, string password)
        {
            User = user;
            Password = password;
        }

        public string User { get; private set; }
        public string Password { get; private set; }
    }

    /// <summary>
    /// Asks the host for a login: it fills in User and Password, or leaves User null to cancel.
    /// </summary>
    public class LoginEventArgs : EventArgs
    {
        public string AuthDomain { get; set; }
        public string Message { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
    }

    public class MetadataException : Exception
    {
        public MetadataException(eErrorCode errorCode, string message) : base(message)
        {
            ErrorCode = errorCode;
        }

        public eErrorCode ErrorCode { get; private set; }
    }

    /// <summary>
    /// Comments on metadata objects, for the signed-in user.
    /// </summary>
    public class CommentManager
    {
        private readonly Model.Broker m_Broker;

        public CommentManager(Model.Broker broker)
        {
            m_Broker = broker;
        }
    }
}
