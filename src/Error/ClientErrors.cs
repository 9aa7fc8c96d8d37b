/*
 * Defines the client-side RPC error codes and their messages. Each code is built by
 * ClientApplicationErrorCode, which ORs 0xA0000000 into the low 28 bits of a small number. For
 * example, 1 becomes 0xA0000001, which is -1610612735 as an int. GetErrorOrigin reports such codes
 * as Client, so RpcErrorHelper takes their text from Errors.
 */
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// Client error values as exposed by client RPC client code,
    /// these values are used when the Service and ServiceHost are not
    /// communicating successfully to the Client
    /// </summary>
    public sealed class ClientErrors
    {
        /// <summary>
        /// Zero stays zero because ApplicationErrorCode passes it through unchanged, so
        /// GetErrorOrigin reports it as NoError.
        /// </summary>
        public const int HpHsaSuccess = 0;
        public const int NoError = HpHsaSuccess;

        // RPC Error Code strings
        public static int NullParameter = ErrorParser.ClientApplicationErrorCode(1);
        /// <summary>
        /// For example, 2 becomes 0xA0000002, which is -1610612734.
        /// </summary>
        public static int ConnectionNotOpen = ErrorParser.ClientApplicationErrorCode(2);
        public static int OutOfMemory = ErrorParser.ClientApplicationErrorCode(3);
        public static int ExceptionMakingNativeCall = ErrorParser.ClientApplicationErrorCode(4);
        public static int ResponseTooLarge = ErrorParser.ClientApplicationErrorCode(5);
        public static int UnknownService = ErrorParser.ClientApplicationErrorCode(6);

        /// <summary>
        /// These strings are not keys in Errors; JsonUtils puts them directly on exceptions.
        /// </summary>
        public const string ResultEmptyErrorMessage = "result message is empty";
        public const string ResultDeserializeErrorMessage = "unable to deserialize result object";
        public const string ResultBadFormatMessage = "unable to retrieve result not formatted correctly";
        public const string JsonEmptyMessage = "json cannot be empty";

        /// <summary>
        /// Static initializers run in text order, so the code fields above are already set when
        /// this dictionary is built. Two equal keys would make the initializer throw.
        /// </summary>
        public static readonly Dictionary<int, string> Errors = new Dictionary<int, string>()
        {
            { NullParameter, "RpcClient.ExecuteCommand - serviceProvider or message was null" },
            { ConnectionNotOpen, "RpcClient.ExecuteCommand - Tried to send message when connection was closed" },
            { OutOfMemory, "Client failed to allocate unmanaged memory" },
            { ExceptionMakingNativeCall, "Exception thrown in RpcClient.ExecuteCommand" },
            { ResponseTooLarge, "RPC response is too large" },
            { UnknownService, "The requested service is not recognized by the router" },
        };
    }
}
