using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading.Tasks;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// .NET Rpc Client.
    /// </summary>
    public class RpcClient : IDisposable
    {
        public const string DeviceFrameworkEndpoint = "HPDeviceFrameworkRpcEndpoint";
        public const string SysInfoEndpoint       =  "HPSysInfoRpcEndpoint";
        public const string AppHelperEndpoint     =  "HPAppHelperRpcEndpoint";
        public const string NetworkEndpoint       =  "HPNetworkRpcEndpoint";
        public const string OmenEndpoint          =  "HPOmenRpcEndpoint";
        public const string DiagnosticsEndpoint   =  "HPDiagnosticsRpcEndpoint";
        public const string AnalyticsEndpoint     =  "HPAnalyticsRpcEndpoint";
        public const string PerfAdvisorEndpoint   =  "HPPerfAdvisorRpcEndpoint";

        /// <summary>
        /// Exception indicates unrecognized endpoint name to client constuctor.
        /// </summary>
        public const string UnrecognizedRpcEndpointException =  "Unrecognized RPC endpoint name";

        /// <summary>
        /// Size of the Client connection pool.
        /// </summary>
        private const int kSizeRpcClientPool = 8;

        internal RpcClientImpl impl;

        // thread-safe collection to hold clients for the given endpoint.
        private static readonly ConcurrentDictionary<string, RpcClient> clients = new ConcurrentDictionary<string, RpcClient>();
        /// <summary>
        /// Per-endpoint pools of connections for GetNewClientForEndpoint. Each list is guarded by
        /// locking on the list itself.
        /// </summary>
        private static readonly ConcurrentDictionary<string, List<RpcClientImpl>> pooledClients = new ConcurrentDictionary<string, List<RpcClientImpl>>();

        /// <summary>
        /// Available only after a successful call to OpenConnection.
        /// </summary>
        public ServerInfo RpcServerInfo => Impl().RpcServerInfo;

        public int OpenConnection() => Impl().OpenConnection();

        public int OpenConnection(out ServerInfo serverInfo) => Impl().OpenConnection(out serverInfo);

        public int OpenConnection(out ServerInfo serverInfo, string clientId) => Impl().OpenConnection(out serverInfo, clientId);

        public int CloseConnection() => Impl().CloseConnection();

        /// <summary>
        /// Runs the blocking native call on a pool thread. The result fields are written inside the
        /// lambda and are only read after the await completes.
        /// </summary>
        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message, RpcProgressCallback cb) 
        {
            RpcClientResult result = new RpcClientResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommand(serviceProvider, command, message, cb, out result.Message);
            });

            return result;
        }

        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message) 
        {
            RpcClientResult result = new RpcClientResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommand(serviceProvider, command, message, null, out result.Message);
            });
            return result;
        }

        public int ExecuteCommand(string serviceProvider, uint command, string message, RpcProgressCallback cb, out string response)
            => Impl().ExecuteCommand(serviceProvider, command, message, cb, out response);

        public int ExecuteCommand(string serviceProvider, uint command, string message, out string response)
            => ExecuteCommand(serviceProvider, command, message, null, out response);

        public async Task<RpcClientBinaryResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command, RawBuffer inBuf, RpcProgressCallback cb) 
        {
            RpcClientBinaryResult result = new RpcClientBinaryResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out result.Buf);
            });

            return result;
        }

        public async Task<RpcClientBinaryResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command, RawBuffer inBuf)
        {
            RpcClientBinaryResult result = new RpcClientBinaryResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, null, out result.Buf);
            });

            return result;
        }

        public int ExecuteCommandBinary(string serviceProvider, uint command, RawBuffer inBuf, RpcProgressCallback cb, out RawBuffer response)
            => Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out response);

        public int ExecuteCommandBinary(string serviceProvider, uint command, RawBuffer inBuf, out RawBuffer response)
            => ExecuteCommandBinary(serviceProvider, command, inBuf, null, out response);

        public async Task<RpcClientBinaryArrayResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command, byte[] inBuf, RpcProgressCallback cb)
        {
            RpcClientBinaryArrayResult result = new RpcClientBinaryArrayResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out result.Data);
            });

            return result;
        }

        public async Task<RpcClientBinaryArrayResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command, byte[] inBuf)
        {
            RpcClientBinaryArrayResult result = new RpcClientBinaryArrayResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, null, out result.Data);
            });

            return result;
        }

        public int ExecuteCommandBinary(string serviceProvider, uint command, byte[] inBuf, RpcProgressCallback cb, out byte[] response)
            => Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out response);

        public int ExecuteCommandBinary(string serviceProvider, uint command, byte[] inBuf, out byte[] response)
            => Impl().ExecuteCommandBinary(serviceProvider, command, inBuf, null, out response);

        public async Task<RpcClientExResult> ExecuteCommandExAsync(string serviceProvider, uint command, string message, RawBuffer inBuf, RpcProgressCallback progressCb, RpcDataCallback dataCb)
        {
            RpcClientExResult result = new RpcClientExResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteCommandEx(serviceProvider, command, message, inBuf, progressCb, dataCb, out result.Message, out result.Buf);
            });

            return result;
        }

        public int ExecuteCommandEx(string serviceProvider, uint command, string message, RawBuffer inBuf, RpcProgressCallback progressCb, RpcDataCallback dataCb, out string outMessage, out RawBuffer outBuf)
            => Impl().ExecuteCommandEx(serviceProvider, command, message, inBuf, progressCb, dataCb, out outMessage, out outBuf);

        public int ExecuteCommandEx(string serviceProvider, uint command, string message, out string outMessage, out RawBuffer outBuf)
            => ExecuteCommandEx(serviceProvider, command, message, null, null, null, out outMessage, out outBuf);

        public async Task<RpcClientUniResult> ExecuteUniCommandAsync(string serviceProvider, uint command, uint inBufType, RawBuffer inBuf, RpcProgressCallback progressCb, RpcDataCallback dataCb)
        {
            RpcClientUniResult result = new RpcClientUniResult();

            // Create and start the task.
            await Task.Run(() =>
            {
                result.Status = Impl().ExecuteUniCommand(serviceProvider, command, inBufType, inBuf, progressCb, dataCb, out result.OutBufType, out result.Buf);
            });

            return result;
        }

        public int ExecuteUniCommand(string serviceProvider, uint command, uint inBufType, RawBuffer inBuf, RpcProgressCallback progressCb, RpcDataCallback dataCb, out uint outBufType, out RawBuffer outBuf)
            => Impl().ExecuteUniCommand(serviceProvider, command, inBufType, inBuf, progressCb, dataCb, out outBufType, out outBuf);

        public int ExecuteUniCommand(string serviceProvider, uint command, uint inBufType, out uint outBufType, out RawBuffer outBuf)
            => ExecuteUniCommand(serviceProvider, command, inBufType, null, null, null, out outBufType, out outBuf);

        internal RpcClient(RpcClientImpl implementation)
        {
            impl = implementation;
        }

        internal RpcClient(string rpcEndpoint)
        {
            impl = new RpcClientImpl(rpcEndpoint);
        }

        // Instanced for the given endpoint
        public static RpcClient GetClientForEndpoint(string rpcEndpoint)
        {
            // One shared client per endpoint name; a disposed one is replaced by a new client.
            // Under a race more than one RpcClient may be built, but only one is stored and
            // returned to every caller. Null or empty names yield null rather than an entry.
            return string.IsNullOrEmpty(rpcEndpoint) ? null : clients.AddOrUpdate(rpcEndpoint, (string ep) => new RpcClient(ep), (string ep, RpcClient c) => c.impl == null ? new RpcClient(ep) : c);
        }

        public static RpcClient GetClientForEndpoint(string rpcEndpoint, string id)
        {
            return string.IsNullOrEmpty(rpcEndpoint) ? null : clients.AddOrUpdate(rpcEndpoint, (string ep) => new RpcClient(ep), (string ep, RpcClient c) => c.impl == null ? new RpcClient(ep) : c);
        }

        public static RpcClient GetNewClientForEndpoint(string rpcEndpoint)
        {
            if (string.IsNullOrEmpty(rpcEndpoint))
            {
                return null;
            }

            // The pool list is created on first request for the endpoint and is never removed.
            List<RpcClientImpl> pool = pooledClients.GetOrAdd(rpcEndpoint, (string _) => new List<RpcClientImpl>());

            // Searching for a free entry and marking it in use happen under one lock, so two
            // callers never receive the same connection.
            lock (pool)
            {
                foreach(RpcClientImpl impl in pool)
                {
                    // Reuses a connection released by a disposed wrapper. The new wrapper shares
                    // that RpcClientImpl.
                    if(impl.inUse == false)
                    {
                        impl.inUse = true;
                        return new RpcClient(impl);
                    }
                }

                // scaled up pool based on demand.
                if(pool.Count < kSizeRpcClientPool)
                {
                    RpcClientImpl impl = new RpcClientImpl(rpcEndpoint){ inUse = true };
                    pool.Add(impl);
                    return new RpcClient(impl);
                }
                // all the available pool clients are in use AND maximum pool size has been reached
                return null;
            }
        }

        /// <summary>
        /// Every public call goes through here, so using a client after Dispose throws
        /// ObjectDisposedException.
        /// </summary>
        private RpcClientImpl Impl()
        {
            if (impl == null)
            {
                throw new ObjectDisposedException(nameof(RpcClient));   // gcheck [MISRA C++ 2008 Rule 15-3-1] exceptions allowed.
            }
            return impl;
        }

        /// <summary>
        /// Closes the connection, marks it free for the pool and detaches it from this wrapper.
        /// Later calls on this wrapper throw, while the pool may hand the same connection to a new
        /// wrapper. A second Dispose does nothing.
        /// </summary>
        public void Dispose()
        {
            if(impl != null)
            {
                // close that connection and associated resources
                impl.CloseConnection();
                // Marked free only after the close, so the pool never hands out a connection
                // that this close could still shut under its new owner.
                impl.inUse = false;
               
                impl = null;
            }
        }

        /// <summary>
        /// Two wrappers are equal when they share one RpcClientImpl, as happens when a pooled
        /// connection is handed out again. After Dispose a wrapper no longer equals the others.
        /// </summary>
        public static bool operator ==(RpcClient left, RpcClient right)
        {
            if (ReferenceEquals(left,right))
                return true;

            if ((left is null) || (right is null))
                return false;

            return ReferenceEquals(left.impl, right.impl);
        }

        public static bool operator !=(RpcClient left, RpcClient right)
        {
            return !(left == right);
        }

        public override bool Equals(object obj)
        {
            return (this == obj as RpcClient);
        }

        public override int GetHashCode()
        {
            // Disposed clients hash to 0, so the hash changes across Dispose.
            return impl?.GetHashCode() ?? 0;
        }
    }
}
