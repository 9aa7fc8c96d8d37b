/*
 * Exercises RpcClientODF, which reaches services by name. Commands to known services echo their
 * input, an unknown name returns UnknownService, and the pool holds eight clients. It shares the
 * "Pools" collection with RpcClientTests so the two never touch the static pools at the same time.
 */
using System.Collections.Generic;
using System.Text;
using Ixvevo.Bridge.Client.Error;
using Xunit;

namespace Ixvevo.Bridge.Client.Tests
{
    [Collection("Pools")]
    public class RpcClientODFTests
    {
        [Fact]
        public void Commands_GoThroughTheRouter()
        {
            using RpcClientODF client = RpcClientODF.GetNewClient();
            byte[] bytes = Encoding.UTF8.GetBytes("omen");

            Assert.Equal(0, client.ExecuteCommand("Network", 1, "{\"n\":2}", out string reply));
            // The string reply wraps the sent JSON under "result".
            Assert.Equal("{\"result\":{\"n\":2}}", reply);
            Assert.Equal(0, client.ExecuteCommandBinary("Omen", 4, bytes, out byte[] outBytes));
            Assert.Equal(bytes, outBytes);
            // An unknown service name comes back as a status, not an exception.
            Assert.Equal(ClientErrors.UnknownService, client.ExecuteCommandBinary("NoSuchService", 4, bytes, out outBytes));
        }

        [Fact]
        public void GetNewClient_PoolsEight()
        {
            var clients = new List<RpcClientODF>();
            // The loop draws clients until GetNewClient returns null, which marks an empty pool.
            for (RpcClientODF c = RpcClientODF.GetNewClient(); c != null; c = RpcClientODF.GetNewClient())
            {
                clients.Add(c);
            }

            Assert.Equal(8, clients.Count);
            // Disposing the clients frees their slots, so GetNewClient hands one out again.
            clients.ForEach(c => c.Dispose());
            Assert.NotNull(RpcClientODF.GetNewClient());
        }
    }
}
