/*
 * Checks the status-code helpers: the origin read from a status's prefix, the builders that
 * replace that prefix while keeping the low code, and the message lookup that picks its table by
 * origin.
 */
using System.Collections.Generic;
using Ixvevo.Bridge.Client.Error;
using Xunit;

namespace Ixvevo.Bridge.Client.Tests
{
    public class ErrorTests
    {
        /// <summary>
        /// 0 is NoError, and 1722, with no origin prefix, counts as System. Top hex digits 2, 6 and
        /// A map to Service, ServiceHost and Client, while 3 is Unknown.
        /// </summary>
        [Theory]
        [InlineData(0, ErrorOrigin.NoError)]
        [InlineData(1722, ErrorOrigin.System)]
        [InlineData(0x20000001, ErrorOrigin.Service)]
        [InlineData(0x60000005, ErrorOrigin.ServiceHost)]
        [InlineData(unchecked((int)0xA0000002), ErrorOrigin.Client)]
        [InlineData(0x30000001, ErrorOrigin.Unknown)]
        public void GetErrorOrigin_ReadsThePrefix(int status, ErrorOrigin expected)
        {
            Assert.Equal(expected, ErrorParser.GetErrorOrigin(status));
        }

        [Fact]
        public void CodeBuilders_ReplaceOriginBitsAndPassZero()
        {
            // Example: 0x60000002 keeps its low code 2 and takes the Client prefix, giving
            // 0xA0000002.
            Assert.Equal(unchecked((int)0xA0000002), ErrorParser.ClientApplicationErrorCode(0x60000002));
            Assert.Equal(0x20000007, ErrorParser.ServiceApplicationErrorCode(0x60000007));
            Assert.Equal(0x60000005, ErrorParser.ServiceHostApplicationErrorCode(5));
            // Zero stays zero instead of becoming 0x60000000, so a success status passes through
            // unchanged.
            Assert.Equal(0, ErrorParser.ServiceHostApplicationErrorCode(0));
        }

        [Theory]
        [InlineData(0x20000001, "service one")]
        [InlineData(0x20000002, RpcErrorHelper.UnknownApplicationError)]
        [InlineData(0x60000005, "The specified service module name is invalid")]
        [InlineData(0x60000002, "Service host is not ready")]
        [InlineData(1722, RpcErrorHelper.SystemError)]
        [InlineData(0, RpcErrorHelper.Success)]
        public void GetMessageForStatus_FollowsTheOrigin(int status, string expected)
        {
            // Only 0x20000001 is in the given service table, so 0x20000002 falls back to
            // UnknownApplicationError. Service-host codes still find their own texts, and 1722 and
            // 0 get the fixed SystemError and Success strings.
            var helper = new RpcErrorHelper(new Dictionary<int, string> { { 0x20000001, "service one" } });

            Assert.Equal(expected, helper.GetMessageForStatus(status));
        }
    }
}
