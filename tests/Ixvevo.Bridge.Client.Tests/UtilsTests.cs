/*
 * Tests the Utils helpers: UtilHelper's error text, exception building and logging, and JsonUtils
 * reading a reply's "result" field. MessageListener enables an event source at Verbose, so every
 * message a helper writes is captured with its level and its "Message" payload. The logging test
 * checks that a message written at a given level arrives at that level with the expected text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.Tracing;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.Utils;
using Ixvevo.Bridge.Logging;
using Xunit;

namespace Ixvevo.Bridge.Client.Tests
{
    /// <summary>
    /// Collects the level and text of every message that an enabled event source writes.
    /// </summary>
    internal sealed class MessageListener : EventListener
    {
        /// <summary>
        /// OnEventWritten fills this list on whichever thread writes the event, hence the lock
        /// around Add.
        /// </summary>
        public readonly List<(EventLevel Level, string Message)> Messages = new List<(EventLevel, string)>();

        public MessageListener(EventSource source)
        {
            // Verbose is the most detailed level, so Info, Warn and Error messages all pass.
            EnableEvents(source, EventLevel.Verbose);
        }

        protected override void OnEventWritten(EventWrittenEventArgs e)
        {
            lock (Messages)
            {
                // Payload values line up with PayloadNames by index. "Message" is the field
                // HsaEventSource writes.
                Messages.Add((e.Level, (string)e.Payload[e.PayloadNames.IndexOf("Message")]));
            }
        }
    }

    public class UtilsTests
    {
        /// <summary>
        /// The service table has one format string, and this single static helper is shared by
        /// every test.
        /// </summary>
        private static readonly UtilHelper Helper = new UtilHelper(DiagnosticsEventSource.Log,
            new Dictionary<int, string> { { 0x20000001, "bad {0}" } });

        [Fact]
        public void GetErrorText_FormatsOnlyWithVariables()
        {
            // Without arguments the template comes back as is, placeholder included. With one
            // argument, {0} is filled, giving "bad fan".
            Assert.Equal("bad {0}", Helper.GetErrorText(0x20000001));
            Assert.Equal("bad fan", Helper.GetErrorText(0x20000001, "fan"));
        }

        [Fact]
        public void GenerateException_TakesTheBranchOfItsArguments()
        {
            var inner = new InvalidOperationException("inner");

            // With null text and a status, the message falls back to ClientConnectionErrorMessage,
            // and the inner exception is not attached.
            HsaClientException noText = Helper.GenerateException("M", null, inner, 5);
            Assert.Equal((5, HsaClientException.ClientConnectionErrorMessage), (noText.HResult, noText.Message));
            Assert.Null(noText.InnerException);

            // With text and a status the text is used, and the inner exception is still not
            // attached. Only the call without a status keeps it.
            HsaClientException withText = Helper.GenerateException("M", "text", inner, 7);
            Assert.Equal((7, "text"), (withText.HResult, withText.Message));
            Assert.Null(withText.InnerException);

            HsaClientException wrapped = Helper.GenerateException("M", "text", inner);
            Assert.Same(inner, wrapped.InnerException);
        }

        [Theory]
        [InlineData(EventLevel.Informational)]
        [InlineData(EventLevel.Warning)]
        [InlineData(EventLevel.Error)]
        public void LogMessage_ReachesAListenerAtItsLevel(EventLevel level)
        {
            // Disposing the listener at the end stops it from collecting messages from the next
            // case.
            using var listener = new MessageListener(DiagnosticsEventSource.Log);

            Helper.LogMessage("C", "M", "level " + level, level);

            // The logged text joins class and method as "C.M - " before the message.
            Assert.Contains((level, "C.M - level " + level), listener.Messages);
        }

        [Fact]
        public void GetResultFromResponse_ReadsTheValueOrDefault()
        {
            var reply = new RpcClientResult { Message = "{\"result\":42}" };

            Assert.Equal(42, JsonUtils.GetResultFromResponse<int>(Log, "M", reply));
            // Asking for the missing field "other" gives the type's default, which is null for
            // string.
            Assert.Null(JsonUtils.GetResultFromResponse<string>(Log, "M", reply, "other"));
        }

        [Theory]
        [InlineData("not json", ClientErrors.ResultDeserializeErrorMessage)]
        [InlineData("", ClientErrors.ResultEmptyErrorMessage)]
        public void GetResultFromResponse_ThrowsOnABadReply(string message, string expected)
        {
            var reply = new RpcClientResult { Message = message };

            var ex = Assert.Throws<HsaClientException>(() => JsonUtils.GetResultFromResponse<int>(Log, "M", reply));
            Assert.Equal(expected, ex.Message);
        }

        /// <summary>
        /// Every JsonUtils call in this class logs to the Diagnostics source through the interface.
        /// </summary>
        private static IHsaEventSource Log => DiagnosticsEventSource.Log;
    }
}
