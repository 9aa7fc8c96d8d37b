namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// RPC status values with utilities to parse the status values.
    /// 
    /// The status codes are 32 bit signed integers, where the top 4 bits are used as a high level
    /// filtering value (Top bits of zero indicating no fault, any other value in the top bits is a fault).
    /// <para/>
    /// 
    /// Bit Mask  : Integer Value : Description :
    /// 
    /// 0x00000000: 0 : RPC_STATUS_SUCCESS;
    /// 
    /// 0x10000000: 268435456 : Built - in System errors
    /// * see Microsoft SYSTEM_ERROR_CODE; codes - for a complete list
    /// * see Microsoft winerror.h header file for additional system error codes 
    /// 
    /// 0x20000000: 536870912 : Server - side application errors or warnings created in the RPC service application
    /// * see the service application header file for the list of defined error codes
    /// 
    /// 0x60000000: 1610612736 : This error code range is used in the RPC Server Host for application level errors/warnings
    /// * see the RPC Server Host header file for the list of defined error codes
    /// 
    /// 0xA0000000: 2684354560 : RPC Client application level errors and warnings
    /// * see the client.h header file for the list of defined error codes
    /// 
    /// 0xNFFFFFFF: ???????????: HSA reserved error code bit mask
    ///  the range N is defined as F ~ N range (where N is subrange above)
    /// </summary>
    public class ErrorParser
    {
        /// <summary>
        /// The top nibble selects the origin. 0x2 and 0x6 share bit 0x20000000, and 0xA also sets
        /// that bit.
        /// </summary>
        public const uint HpServiceErrorCodeBitMask = 0x20000000;
        public const uint HpServiceHostErrorCodeBitMask = 0x60000000;
        public const uint HpClientErrorCodeBitMask = 0xA0000000;
        /// <summary>
        /// Keeps the low 28 bits, so any origin bits already present in a code are replaced rather
        /// than combined.
        /// </summary>
        public const uint HsaReservedBitMask = 0x0FFFFFFF;
        /// <summary>
        /// Because all three application prefixes contain bit 0x20000000, testing this one bit is
        /// enough to classify a code as an application error.
        /// </summary>
        public const uint ApplicationErrorCodeBitMask = 0x20000000;

        public const int HpHsaSuccess = 0;

        private ErrorParser()
        {
        }

        /// <summary>
        /// Given an error code, determines if it is an application error.
        /// </summary>
        /// <remarks>
        /// An application error code has the HpService or HpServiceHost or the HpClient 
        /// error code bit mask set.
        /// </remarks>
        /// <param name="status">The error code.</param>
        /// <returns>True if the error code is an application error.</returns>
        public static bool IsApplicationErrorCode(int status)
        {
            // Any code with bit 29 set counts here, including prefixes such as 0x3 or 0xE that
            // have no named origin.
            return status != HpHsaSuccess && (status & ApplicationErrorCodeBitMask) != 0;
        }

        /// <summary>
        /// Given an error code, returns true if it is a system error.
        /// </summary>
        /// <param name="status">The error code.</param>
        /// <returns>True if the error code is a system error.</returns>
        public static bool IsSystemErrorCode(int status)
        {
            // Any non-zero code without bit 29 counts as a system error, including those with
            // prefix 0x1, 0x4, 0x8 and so on.
            return status != HpHsaSuccess && (status & ApplicationErrorCodeBitMask) == 0x0;
        }

        /// <summary>
        /// Given an error code, sets the Client application error bits.
        /// </summary>
        /// <param name="status">The error code.</param>
        /// <returns>The resulting error code.</returns>
        public static int ClientApplicationErrorCode(int status)
        {
            return ApplicationErrorCode(status, HpClientErrorCodeBitMask);
        }

        /// <summary>
        /// Given an error code, sets the RPC service application error bits.
        /// </summary>
        /// <param name="status">The error code.</param>
        /// <returns>The resulting error code.</returns>
        public static int ServiceApplicationErrorCode(int status)
        {
            return ApplicationErrorCode(status, HpServiceErrorCodeBitMask);
        }

        /// <summary>
        /// Given an error code, sets the RPC service host application error bits.
        /// </summary>
        /// <param name="status">The error code.</param>
        /// <returns>The resulting error code.</returns>
        public static int ServiceHostApplicationErrorCode(int status)
        {
            return ApplicationErrorCode(status, HpServiceHostErrorCodeBitMask);
        }

        /// <summary>
        /// Given an error code, returns the source for the error... the validation
        /// functions can be used to verify a valid error code prior to calling this function.
        /// </summary>
        /// <remarks>
        /// if the error code is zero (meaning no error) then it returns ErrorOrigin.NoError
        /// </remarks>
        /// <param name="status">The error code.</param>
        /// <returns>An ErrorOrigin enum value.</returns>
        public static ErrorOrigin GetErrorOrigin(int status)
        {
            ErrorOrigin origin = ErrorOrigin.NoError;

            // The int is widened to long before masking, so negative codes keep their top nibble;
            // for example, 0xA0000006 masks to 0xA0000000.
            switch (status & 0xF0000000)
            {
                case HpServiceErrorCodeBitMask:
                    origin = ErrorOrigin.Service;
                    break;

                case HpServiceHostErrorCodeBitMask:
                    origin = ErrorOrigin.ServiceHost;
                    break;

                case HpClientErrorCodeBitMask:
                    origin = ErrorOrigin.Client;
                    break;

                default:
                    // Only codes whose prefix is not one of the three named origins reach this
                    // branch.
                    if (IsSystemErrorCode(status))
                    {
                        origin = ErrorOrigin.System;
                    }
                    else if (IsApplicationErrorCode(status))
                    {
                        // For example, prefix 0x3 sets bit 29 but matches no named origin, so its
                        // source is Unknown.
                        origin = ErrorOrigin.Unknown;
                    }
                    break;
            }

            return origin;
        }

        /// <summary>
        /// Sets the error code to be an application level error/warning.
        /// </summary>
        /// <param name="err">Error code.</param>
        /// <param name="mask">The bit mask indicating the source of the error/warning code.</param>
        /// <returns>The resulting error code.</returns>
        private static int ApplicationErrorCode(int err, uint mask)
        {
            if (err != HpHsaSuccess)
            {
                // For example, err 6 with mask 0x60000000 gives 0x60000006; the cast back to int
                // is negative when the mask is 0xA0000000.
                return (int)(mask | ((uint)err & HsaReservedBitMask));
            }
            // Zero passes through unchanged, so success never gains origin bits.
            return err;
        }
    }
}
