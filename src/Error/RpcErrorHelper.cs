using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// HSA RPC error helper class for error message retrieval.
    /// </summary>
    public class RpcErrorHelper
    {
        public const string Success = "Success";
        public const string SystemError = "System Error: Refer to MSDN";
        public const string UnknownApplicationError = "Unknown application error code";

        private Dictionary<int, string> serviceErrors;

        /// <summary>
        /// Default constructor
        /// </summary>
        public RpcErrorHelper()
        {
            serviceErrors = null;
        }

        /// <summary>
        /// Constructor to specify service error messages
        /// </summary>
        /// <param name="serviceErrors">Key value pair matching error numbers to message strings</param>
        public RpcErrorHelper(Dictionary<int, string> serviceErrors)
        {
            this.serviceErrors = serviceErrors;
        }

        /// <summary>
        /// Get an error message for a given RPC call error status
        /// </summary>
        /// <param name="status">status error code to get an error message for</param>
        public string GetMessageForStatus(int status)
        {
            string message = null;
            switch (ErrorParser.GetErrorOrigin(status))
            {
                case ErrorOrigin.Client:
                    // Client codes take their text from ClientErrors.Errors.
                    if (!ClientErrors.Errors.TryGetValue(status, out message))
                    {
                        message = UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.Service:
                    // Only service-origin codes are looked up in the constructor's dictionary.
                    if (serviceErrors == null || !serviceErrors.TryGetValue(status, out message))
                    {
                        message = UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.ServiceHost:
                    if (!ServiceHostErrors.Errors.TryGetValue(status, out message))
                    {
                        message = UnknownApplicationError;
                    }
                    break;
                case ErrorOrigin.System:
                    message = SystemError;
                    break;
                case ErrorOrigin.NoError:
                    message = Success;
                    break;
                case ErrorOrigin.Unknown:
                default:
                    message = UnknownApplicationError;
                    break;
            }

            return message;
        }
    }
}
