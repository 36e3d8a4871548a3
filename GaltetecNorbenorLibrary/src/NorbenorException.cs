/*
 * Exception type for this library that carries an integer error code. The two factory methods
 * return a credentials subtype for recognised authentication failures and a plain
 * NorbenorException otherwise. Wrapping another exception copies its message and sets the code to
 * -1.
 */
using System;
using Norbenor.CommandClient;

namespace Galtetec.NorbenorLibrary
{
    public class NorbenorException : Exception
    {
        private const int INVALID_CREDENTIALS_ERROR_CODE = 19;

        /// <summary>
        /// Leaves the message at the base Exception default.
        /// </summary>
        public NorbenorException(int errorCode)
        {
            ErrorCode = errorCode;
        }

        public NorbenorException(Exception innerException)
            : base(innerException.Message, innerException)
        {
            ErrorCode = -1;
        }

        public NorbenorException(string message, int errorCode)
            : base(message)
        {
            ErrorCode = errorCode;
        }

        public int ErrorCode { get; private set; } 
        
        /// <summary>
        /// Returns the credentials subtype only for code 19; every other code gives a plain
        /// NorbenorException.
        /// </summary>
        public static NorbenorException CreateNorbenorException(string message, int errorCode)
        {
            if (errorCode == INVALID_CREDENTIALS_ERROR_CODE)
            {
                return new InvalidCredentialsNorbenorException(message, errorCode);
            }

            return new NorbenorException(message, errorCode);
        }

        public static NorbenorException CreateNorbenorException(Exception innerException)
        {
            // Matches only a CommandClientException whose message contains this exact,
            // case-sensitive text; any other exception is wrapped plainly with code -1.
            if (innerException is CommandClientException && innerException.Message.Contains("Authentication failed"))
            {
                return new FileInfoInvalidCredentialsNorbenorException(innerException);
            }

            return new NorbenorException(innerException);
        }
    }

    public class FileInfoInvalidCredentialsNorbenorException : NorbenorException
    {
        public FileInfoInvalidCredentialsNorbenorException(Exception innerException) : base(innerException)
        {
        }
    }
}
