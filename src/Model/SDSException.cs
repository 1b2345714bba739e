using System;

namespace GARRETRA.EC.Directory.Model
{
    /// <summary>
    /// An exception thrown by the GARRETRA Drive Server
    /// </summary>
    public class SDSException : Exception
    {
        /// <summary>
        /// m_DetailCode stays at its default value when a constructor without a detail code is
        /// used.
        /// </summary>
        eErrorCode m_ErrorCode;
        eDetailCode m_DetailCode;

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="message">Text describing the exception.</param>
        public SDSException(eErrorCode errorCode, string message) : base(message)
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="detailCode">
        /// An error constant which describes the subtype of exception.
        /// One of the eDetailCode class constants.</param>
        /// <param name="message">Text describing the exception.</param>
        public SDSException(eErrorCode errorCode, eDetailCode detailCode, string message)
            : base(message)
        {
            m_ErrorCode = errorCode;
            m_DetailCode = detailCode;
        }

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="message">Text describing the exception.</param>
        /// <param name="exception">The original exception that was thrown.</param>
        public SDSException(eErrorCode errorCode, string message, Exception exception) : base(message, exception)
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="detailCode">
        /// An error constant which describes the subtype of exception.
        /// One of the eDetailCode class constants.</param>
        /// <param name="message">Text describing the exception.</param>
        /// <param name="exception">The original exception that was thrown.</param>
        public SDSException(eErrorCode errorCode, eDetailCode detailCode, string message, Exception exception)
            : base(message, exception)
        {
            m_ErrorCode = errorCode;
            m_DetailCode = detailCode;
        }

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="exception">The original exception that was thrown.</param>
        public SDSException(eErrorCode errorCode, Exception exception) : base(exception.Message, exception)
        {
            m_ErrorCode = errorCode;
        }

        /// <summary>
        /// Constructs a new SDSException
        /// </summary>
        /// <param name="errorCode">An error constant which describes the type of exception.
        /// This should be one of the eErrorCode class constants.</param>
        /// <param name="detailCode">
        /// An error constant which describes the subtype of exception.
        /// One of the eDetailCode class constants.</param>
        /// <param name="exception">The original exception that was thrown.</param>
        public SDSException(eErrorCode errorCode, eDetailCode detailCode, Exception exception) : base(exception.Message, exception)
        {
            m_ErrorCode = errorCode;
            m_DetailCode = detailCode;
        }

        /// <summary>
        /// The type of exception that was thrown.
        /// </summary>
        public eErrorCode ErrorCode
        {
            get { return m_ErrorCode; }
        }

        /// <summary>
        /// The subtype of exception that was thrown.
        /// </summary>
        public eDetailCode DetailCode
        {
            get { return m_DetailCode; }
        }
    }
}
