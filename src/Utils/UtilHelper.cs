using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Logging;
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Client.Utils
{
    /// <summary>
    /// Utility helper class to handle building and logging exceptions
    /// </summary>
    public class UtilHelper
    {
        private RpcErrorHelper errorHelper;
        private IHsaEventSource eventSource;
        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="inEventSource">IHsaEventSource for logging</param>
        /// <param name="errorMessages">key value dictionary mapping error numbers to error message strings</param>
        public UtilHelper(IHsaEventSource inEventSource, Dictionary<int, string> errorMessages)
        {
            if (inEventSource == null)
            {
                ArgumentNullException ane = new ArgumentNullException(nameof(inEventSource));
                // Runs before eventSource is assigned, so the exception is built but the warning
                // is not logged.
                throw GenerateException(nameof(UtilHelper), ane.Message, ane);
            }
            if (errorMessages == null)
            {
                ArgumentNullException ane = new ArgumentNullException(nameof(errorMessages));
                throw GenerateException(nameof(UtilHelper), ane.Message, ane);
            }

            eventSource = inEventSource;
            // The dictionary is shared by reference, not copied, so later changes to it affect
            // lookups.
            errorHelper = new RpcErrorHelper(errorMessages);
        }

        /// <summary>
        /// Get the error text for a given status 
        /// </summary>
        /// <param name="status">Error status to retrieve error text for</param>
        /// <param name="variables">Optional variables to format error text as needed by caller</param>
        public string GetErrorText(int status, params object[] variables)
        {
            string errorText = errorHelper.GetMessageForStatus(status);
            // Text is only formatted when arguments are given; braces in message text are never
            // interpreted otherwise.
            if (variables.Length != 0)
            {
                errorText = string.Format(errorText, variables);
            }
            return errorText;
        }

        /// <summary>
        /// Create an exception with the given message
        /// </summary>
        /// <param name="callerName">Name of calling method</param>
        /// <param name="message">(optional) message to be put on exception</param>
        /// <param name="e">(optional) exception to build from to provide context</param>
        /// <param name="hResult">(optional) RPC error code status</param>
        /// <param name="eventLevel">(optional) error event level for logging (default - Warning)</param>
        public HsaClientException GenerateException(string callerName, string message = "", Exception e = null, int hResult = 0,
            EventLevel eventLevel = EventLevel.Warning)
        {
            // Must run before logging, so that a failure to build the exception is not hidden by
            // the log call.
            HsaClientException ex = GenerateExceptionStatic(callerName, message, e, hResult, eventLevel);
            // The caller's message is logged as given, so an empty message produces a log entry
            // with an empty tail.
            LogMessage(nameof(UtilHelper), callerName, message, eventLevel);

            return ex;
        }

        /// <summary>
        /// Create an exception with the given message (StaticMethod version of GenerateException)
        /// </summary>
        /// <param name="callerName">Name of calling method</param>
        /// <param name="message">(optional) message to be put on exception</param>
        /// <param name="e">(optional) exception to build from to provide context</param>
        /// <param name="hResult">(optional) RPC error code status</param>
        /// <param name="eventLevel">(optional) error event level for logging (default - Warning)</param>
        public static HsaClientException GenerateExceptionStatic(string callerName, string message = "", Exception e = null, int hResult = 0,
            EventLevel eventLevel = EventLevel.Warning)
        {
            HsaClientException ex;
            // A status with no text means a connection failure; for example, a failed
            // OpenConnection status 5 gives HResult 5 and "Unable to connect to Server".
            if (hResult != 0 && string.IsNullOrEmpty(message))
            {
                ex = new HsaClientException(hResult, HsaClientException.ClientConnectionErrorMessage);
            }
            else if (hResult != 0)
            {
                // When a status is given it takes priority, and any inner exception passed in is
                // dropped.
                ex = new HsaClientException(hResult, message);
            }
            else if (e != null)
            {
                ex = new HsaClientException(message, e);
            }
            else
            {
                ex = new HsaClientException(message);
            }

            if (string.IsNullOrEmpty(message))
            {
                // This only reassigns the local parameter; the caller never sees the change.
                message = ex.Message;
            }

            return ex;
        }

        /// <summary>
        /// Log an error/informational/warning message
        /// </summary>
        /// <param name="className">Name of calling class</param>
        /// <param name="callerName">Name of calling method</param>
        /// <param name="message">Message to be put on log</param>
        /// <param name="eventLevel">Level to log as (warning, error, or informational) (default - Warning)</param>
        public void LogMessage(string className, string callerName, string message, EventLevel eventLevel = EventLevel.Warning)
        {
            message = className + "." + callerName + " - " + message;
            // Levels other than Warning, Informational and Error are silently not logged.
            switch (eventLevel)
            {
                case EventLevel.Warning:
                    eventSource?.Warn(message);
                    break;

                case EventLevel.Informational:
                    eventSource?.Info(message);
                    break;

                case EventLevel.Error:
                    eventSource?.Error(message);
                    break;

                default:
                    break;
            }
        }
    }
}
