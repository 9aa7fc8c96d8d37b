using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Logging;
using System;
using System.Threading.Tasks;

namespace Ixvevo.Bridge.Client.Utils
{
    public class RpcClientUtil
    {
        /// <summary>
        /// Run the given custom capability command for a service name with a message of command to execute
        /// </summary>
        /// <typeparam name="T">Type of result from command</typeparam>
        /// <param name="client">RPC Client object</param>
        /// <param name="utilHelper">Utility helper to generate exceptions</param>
        /// <param name="logger">IHsaEventSource for logging</param>
        /// <param name="serviceName">Service name to run against</param>
        /// <param name="message">Message with command to execute</param>
        /// <param name="command">Command to run</param>
        /// <param name="resultJsonName">Json key name for message object value</param>
        /// <returns></returns>
        public static async Task<T> RunCustomCapabilityCommandAsync<T>(RpcClient client, UtilHelper utilHelper, IHsaEventSource logger,
            string serviceName, string message, uint command, string resultJsonName)
        {
            T result = default(T);
            string methodName = "RunCustomCapabilityCommandAsync";
            HsaClientException exception = null;
            if (client != null)
            {
                if (utilHelper != null)
                {
                    // The connection is opened on every call; any non-zero status stops the
                    // command from being sent.
                    int openStatus = client.OpenConnection();
                    if (openStatus == Error.ClientErrors.HpHsaSuccess)
                    {
                        RpcClientResult runResult = await client.ExecuteCommandAsync(serviceName, command, message);

                        if (runResult.Status == Error.ClientErrors.HpHsaSuccess)
                        {
                            // Parse failures throw from inside GetResultFromResponse and are not
                            // routed through the exception variable below.
                            result = JsonUtils.GetResultFromResponse<T>(logger, methodName, runResult, resultJsonName);
                        }
                        else
                        {
                            // The status is looked up in the helper's own table, so readable text
                            // depends on the dictionary the helper was built with.
                            string exceptionMessage = utilHelper.GetErrorText(runResult.Status);
                            exception = utilHelper.GenerateException(methodName, exceptionMessage, null, runResult.Status);
                        }
                    }
                    else
                    {
                        // A null message with a non-zero status makes the exception carry the
                        // generic connection failure text.
                        exception = utilHelper.GenerateException(methodName, null, null, openStatus, System.Diagnostics.Tracing.EventLevel.Error);
                    }
                }
                else
                {
                    ArgumentNullException ane = new ArgumentNullException(nameof(utilHelper));
                    // The static builder is used here because there is no helper instance
                    // available to log through.
                    exception = UtilHelper.GenerateExceptionStatic(methodName, ane.Message, ane);
                }
            }
            else
            {
                ArgumentNullException ane = new ArgumentNullException(nameof(client));
                // A null client is reported the same way as a null helper, without logging.
                exception = UtilHelper.GenerateExceptionStatic(methodName, ane.Message, ane);
            }

            if (exception != null)
            {
                throw exception;
            }

            return result;
        }


        /// <summary>
        /// Run the given custom capability command for a service name with a message of command to execute
        /// </summary>
        /// <typeparam name="T">Type of result from command</typeparam>
        /// <param name="client">RPC Client object</param>
        /// <param name="utilHelper">Utility helper to generate exceptions</param>
        /// <param name="logger">IHsaEventSource for logging</param>
        /// <param name="serviceName">Service name to run against</param>
        /// <param name="message">Message with command to execute</param>
        /// <param name="command">Command to run</param>
        /// <returns></returns>
        public static async Task<T> RunCustomCapabilityCommandAsync<T>(RpcClient client, UtilHelper utilHelper, IHsaEventSource logger,
            string serviceName, string message, uint command)
        {
            // Defaults the JSON key to "result", matching the default in
            // JsonUtils.GetResultFromResponse.
            return await RunCustomCapabilityCommandAsync<T>(client, utilHelper, logger, serviceName, message, command, RpcClientConstants.ResultJsonName);
        }
    }
}
