/*
 * Defines the service-host error codes and their messages. Each code is built by
 * ServiceHostApplicationErrorCode, which sets 0x60000000 on a small number. For example, 3 becomes
 * 0x60000003, which is 1610612739. When the top four bits of a status equal 0x6, RpcErrorHelper
 * looks its text up in Errors.
 */
using System.Collections.Generic;

namespace Ixvevo.Bridge.Client.Error
{
    public class ServiceHostErrors
    {
        public static int HpServiceHostNullParam = ErrorParser.ServiceHostApplicationErrorCode(1);
        public static int HPServiceHostNotReady = ErrorParser.ServiceHostApplicationErrorCode(2);
        public static int HpServiceHostErrorStartingSession = ErrorParser.ServiceHostApplicationErrorCode(3);
        public static int HpServiceHostModuleIsNull = ErrorParser.ServiceHostApplicationErrorCode(4);
        public static int HpServiceHostInvalidModuleName = ErrorParser.ServiceHostApplicationErrorCode(5);
        public static int HpServiceHostUnableToLoadModule = ErrorParser.ServiceHostApplicationErrorCode(6);

        /// <summary>
        /// This is built after the code fields above, in text order, so its keys are the final
        /// codes. The keys must be distinct.
        /// </summary>
        public static readonly Dictionary<int, string> Errors = new Dictionary<int, string>()
        {
            { HpServiceHostNullParam, "Service host received invalid null parameter" },
            { HPServiceHostNotReady, "Service host is not ready" },
            { HpServiceHostErrorStartingSession, "An error occured when trying to start the client session" },
            { HpServiceHostModuleIsNull, "The specified service module has been destroyed" },
            { HpServiceHostInvalidModuleName, "The specified service module name is invalid" },
            { HpServiceHostUnableToLoadModule, "The specified service module failed to load" },
        };
    }
}
