using Microsoft.Web.Services3;
using Microsoft.Web.Services3.Addressing;
using Microsoft.Web.Services3.Design;
using Microsoft.Web.Services3.Messaging;
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Web.Services.Protocols;
using GARRETRA.EC.Utilities;
using GARRETRA.EC.Utilities.RMP;


namespace GARRETRA.EC.Directory.WebServices
{
    #region Exceptions

        /// <summary>
        /// Exceptions that are occurring in Web services are
        /// application errors that can be recovered.
        /// </summary>
        [Serializable]
        public class WebServicesException : System.Exception
        {
            /// <summary>
            /// Callers can switch on the error code to tell registry failures from a missing
            /// service.
            /// </summary>
            public enum eErrorCode
            {
                ServiceRegistry,
                ServiceNotFound
            }

            /**
             * Code that logs this exception can handle different errors separately
             * using a switch statement
            */
            [NonSerialized()]
            private eErrorCode m_ErrorCode;

            // Constructor to create and initialize a WebServicesException
            public WebServicesException(eErrorCode errorCode, string message) : base(message)
            {
                this.m_ErrorCode = errorCode;
            }

            // Constructor to create and initialize a WebServicesException with an inner exception
            public WebServicesException(eErrorCode errorCode, string msg, System.Exception inner) : base(msg, inner)
            {
                this.m_ErrorCode = errorCode;
            }

            // Read-only property to access the error code
            public eErrorCode ErrorCode
            {
                get
                {
                    return m_ErrorCode;
                }
            }
        }
        #endregion
}
