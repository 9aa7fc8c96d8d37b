using System;

namespace Ixvevo.Bridge.Client.Exceptions
{
    /// <summary>
    /// Exception class to use with Client Library (and RPC service application) errors
    /// </summary>
    public class HsaClientException : Exception
    {
        public const string ClientConnectionErrorMessage = "Unable to connect to Server";

        public HsaClientException(string message) : base(message)
        {
        }

        public HsaClientException(string message, Exception innerException) : base(message, innerException)
        {
        }

        /// <summary>
        /// The status is stored in Exception.HResult so callers can pass it to
        /// ErrorParser.GetErrorOrigin.
        /// </summary>
        public HsaClientException(int hResult, string message = ClientConnectionErrorMessage) : base(message)
        {
            HResult = hResult;
        }
    }
}
