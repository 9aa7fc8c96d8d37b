/*
 * Tests RpcClient through its shared and pooled clients. It covers the connection life cycle,
 * error statuses for an unknown endpoint or a null service, and the binary, extended and typed
 * command forms. It also covers pool limits, the capability helper, and RawBuffer's copy and
 * dispose rules. Replies here echo the request, so each check compares output with input.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Client.Exceptions;
using Ixvevo.Bridge.Client.Utils;
using Ixvevo.Bridge.Logging;
using Xunit;

namespace Ixvevo.Bridge.Client.Tests
{
    /// <summary>
    /// Runs against the NativeRpcClient stand-in. The shared clients and pools are static, so the
    /// classes of this collection run one at a time.
    /// </summary>
    [Collection("Pools")]
    public class RpcClientTests
    {
        /// <summary>
        /// Shared input for the binary tests; the echoed outputs are compared against it.
        /// </summary>
        private static readonly byte[] Bytes = { 1, 2, 3 };

        [Fact]
        public void Connection_OpensRunsACommandAndCloses()
        {
            RpcClient client = RpcClient.GetClientForEndpoint(RpcClient.SysInfoEndpoint);
            var progress = new List<string>();

            // OpenConnection also yields a ServerInfo, whose version here is at least 1.0.
            Assert.Equal(ClientErrors.NoError, client.OpenConnection(out ServerInfo info));
            Assert.True(info.ServerVersion >= new Version(1, 0));
            Assert.Equal(0, client.ExecuteCommand("SysInfo", 1, "{\"a\":1}", progress.Add, out string reply));
            Assert.Equal("{\"result\":{\"a\":1}}", reply);
            // The progress callback receives exactly one entry for this command.
            Assert.Single(progress);

            Assert.Equal(0, client.CloseConnection());
            // After CloseConnection, ExecuteCommand fails with ConnectionNotOpen and sets the
            // reply to null.
            Assert.Equal(ClientErrors.ConnectionNotOpen, client.ExecuteCommand("SysInfo", 1, "{}", out reply));
            Assert.Null(reply);
            client.Dispose();
            // After Dispose, GetClientForEndpoint still yields a client for the endpoint, and its
            // OpenConnection succeeds.
            Assert.Equal(0, RpcClient.GetClientForEndpoint(RpcClient.SysInfoEndpoint).OpenConnection());
        }

        [Fact]
        public void Connection_ReportsAnUnknownEndpointAndANullService()
        {
            // An unknown endpoint name still yields a client. The failure shows up only when
            // OpenConnection returns 1722, which ErrorParser files under System.
            int status = RpcClient.GetClientForEndpoint("NoSuchRpcEndpoint").OpenConnection();

            Assert.Equal(1722, status);
            Assert.Equal(ErrorOrigin.System, ErrorParser.GetErrorOrigin(status));
            // A null service name is rejected with NullParameter before anything is sent.
            Assert.Equal(ClientErrors.NullParameter,
                RpcClient.GetClientForEndpoint(RpcClient.SysInfoEndpoint).ExecuteCommand(null, 1, "{}", out string _));
        }

        [Fact]
        public async Task ExecuteCommandBinary_EchoesRawBuffersAndArrays()
        {
            RpcClient client = RpcClient.GetClientForEndpoint(RpcClient.AppHelperEndpoint);
            client.OpenConnection();

            using (var inBuf = new RawBuffer(Bytes))
            {
                // The reply buffer matches the input bytes but has a different Data pointer, so it
                // is a separate buffer that the caller disposes.
                Assert.Equal(0, client.ExecuteCommandBinary("AppHelper", 2, inBuf, out RawBuffer outBuf));
                Assert.Equal(Bytes, outBuf.Bytes());
                Assert.NotEqual(inBuf.Data(), outBuf.Data());
                // outBuf is disposed by hand because only inBuf is under using.
                outBuf.Dispose();
            }
            // The async form takes and returns plain byte arrays in an RpcClientBinaryArrayResult
            // instead of RawBuffers.
            RpcClientBinaryArrayResult result = await client.ExecuteCommandBinaryAsync("AppHelper", 2, Bytes);
            Assert.Equal(0, result.Status);
            Assert.Equal(Bytes, result.Data);
        }

        [Fact]
        public void ExecuteCommandEx_ReturnsTheReplyTextAndBuffer()
        {
            RpcClient client = RpcClient.GetClientForEndpoint(RpcClient.SysInfoEndpoint);
            client.OpenConnection();
            var data = new List<byte[]>();

            // ExecuteCommandEx sends a JSON text and a binary buffer together. The reply comes
            // back as both a message and a buffer, and data.Add is called once with the echoed
            // bytes.
            int status = client.ExecuteCommandEx("SysInfo", 1, "{\"a\":1}", new RawBuffer(Bytes), null, data.Add,
                out string message, out RawBuffer outBuf);

            Assert.Equal(0, status);
            Assert.Equal("{\"result\":{\"a\":1}}", message);
            Assert.Equal(Bytes, outBuf.Bytes());
            Assert.Equal(Bytes, Assert.Single(data));
        }

        [Fact]
        public void ExecuteUniCommand_ReturnsTheBufferTypeAndBuffer()
        {
            RpcClient client = RpcClient.GetClientForEndpoint(RpcClient.SysInfoEndpoint);
            client.OpenConnection();

            // Buffer type 9 is sent and comes back in outBufType along with the echoed buffer.
            int status = client.ExecuteUniCommand("SysInfo", 3, 9, new RawBuffer(Bytes), null, null,
                out uint outBufType, out RawBuffer outBuf);

            Assert.Equal((0, 9u), (status, outBufType));
            Assert.Equal(Bytes, outBuf.Bytes());
        }

        [Fact]
        public void GetNewClientForEndpoint_PoolsEightAndReusesDisposed()
        {
            var clients = new List<RpcClient>();
            // Eight draws fill the Network endpoint pool; a ninth returns null.
            for (int i = 0; i < 8; i++)
            {
                clients.Add(RpcClient.GetNewClientForEndpoint(RpcClient.NetworkEndpoint));
            }

            Assert.DoesNotContain(null, clients);
            Assert.Null(RpcClient.GetNewClientForEndpoint(RpcClient.NetworkEndpoint));
            // Disposing one pooled client frees exactly one slot. The next draw succeeds and the
            // one after returns null again.
            RpcClient disposed = clients[3];
            disposed.Dispose();
            clients[3] = RpcClient.GetNewClientForEndpoint(RpcClient.NetworkEndpoint);
            Assert.NotNull(clients[3]);
            Assert.Null(RpcClient.GetNewClientForEndpoint(RpcClient.NetworkEndpoint));
            // The disposed instance stays unusable and throws ObjectDisposedException, even though
            // its slot was handed out again.
            Assert.Throws<ObjectDisposedException>(() => disposed.OpenConnection());

            // Every client is disposed, so the pool is empty of users for later tests in the
            // collection.
            clients.ForEach(c => c.Dispose());
        }

        [Fact]
        public async Task RunCustomCapabilityCommandAsync_ReadsTheResultOrThrows()
        {
            RpcClient client = RpcClient.GetClientForEndpoint(RpcClient.DiagnosticsEndpoint);
            // UtilHelper pairs the Diagnostics log with the client error table.
            var helper = new UtilHelper(DiagnosticsEventSource.Log, ClientErrors.Errors);

            // Sending "7" to the Diagnostics service yields 7 as the parsed int result.
            Assert.Equal(7, await RpcClientUtil.RunCustomCapabilityCommandAsync<int>(client, helper, DiagnosticsEventSource.Log,
                "Diagnostics", "7", 1));
            // Sending to Omen through the Diagnostics endpoint fails with status 0x60000005. The
            // helper throws an HsaClientException whose HResult is that status and whose message
            // is the service-host text for an invalid module name.
            var ex = await Assert.ThrowsAsync<HsaClientException>(() => RpcClientUtil.RunCustomCapabilityCommandAsync<int>(
                client, helper, DiagnosticsEventSource.Log, "Omen", "7", 1));
            Assert.Equal(0x60000005, ex.HResult);
            Assert.Equal(ServiceHostErrors.Errors[ServiceHostErrors.HpServiceHostInvalidModuleName], ex.Message);
        }

        [Fact]
        public void RawBuffer_CopiesAllocatesAndDisposesOnce()
        {
            // The constructor copies the array into the buffer, and Bytes reads it back.
            var buf = new RawBuffer(Bytes);
            Assert.Equal(Bytes, buf.Bytes());
            buf.Dispose();
            // A second Dispose does not throw, and a disposed buffer reads as empty.
            buf.Dispose();
            Assert.Empty(buf.Bytes());

            using RawBuffer allocated = RawBuffer.Allocate(16);
            // Allocate(16) gives a 16-byte buffer with a non-zero Data pointer.
            Assert.Equal(16u, allocated.Size);
            Assert.NotEqual(IntPtr.Zero, allocated.Data());
        }
    }
}
