using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Logging;
using Newtonsoft.Json.Linq;
using System;

namespace Ixvevo.Bridge.Client.Utils
{
    /// <summary>
    /// Json utilities to help extract or deserialize fields from a result message object
    /// </summary>
    public class JsonUtils
    {
        /// <summary>
        /// Get the json value from message object
        /// </summary>
        /// <typeparam name="T">type of value to expect from messge object</typeparam>
        /// <param name="eventSource">IHsaEventSource for logging</param>
        /// <param name="methodName">Method name (for logging)</param>
        /// <param name="result">Result value </param>
        /// <param name="resultJsonName">Json key name for message object value</param>
        public static T GetResultFromResponse<T>(IHsaEventSource eventSource, string methodName, RpcClientResult result, string resultJsonName = RpcClientConstants.ResultJsonName)
        {
            // The helper is built with the client error table, so a null eventSource makes this
            // constructor throw before any parsing is attempted.
            UtilHelper utilHelper = new UtilHelper(eventSource, Error.ClientErrors.Errors);

            T messageResult = default(T);
            HsaClientException exception = null;
            string resultMessage = result.Message;
            try
            {
                if (!string.IsNullOrEmpty(resultMessage))
                {
                    JObject jsonResult = null;
                    try
                    {
                        jsonResult = JObject.Parse(resultMessage);
                        if (jsonResult != null)
                        {
                            // A missing key gives default(T), not an error; a value that cannot
                            // convert to T throws and is reported as a deserialize failure.
                            messageResult = jsonResult.Value<T>(resultJsonName);
                        }
                    }
                    catch (Exception e)
                    {
                        // The original exception is kept as the inner exception, and the failure
                        // is logged at Warning.
                        exception = utilHelper.GenerateException(methodName, Error.ClientErrors.ResultDeserializeErrorMessage, e);
                    }
                }
                else
                {
                    // An empty or null message is treated as a failure rather than returning
                    // default(T).
                    exception = utilHelper.GenerateException(methodName, Error.ClientErrors.ResultEmptyErrorMessage,
                        null, 0, System.Diagnostics.Tracing.EventLevel.Warning);
                }
            }
            catch (Exception e)
            {
                // This outer catch only sees failures from building the exceptions above, for
                // example while logging.
                exception = utilHelper.GenerateException(methodName, "", e, 0, System.Diagnostics.Tracing.EventLevel.Warning);
            }

            // Errors are collected and thrown once at the end, so every failure path leaves
            // through the same throw.
            if (exception != null)
            {
                throw exception;
            }
            return messageResult;
        }
    }
}
