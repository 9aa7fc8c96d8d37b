using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Ixvevo.Bridge.Client.Error;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// RpcClientODF
    /// 
    /// Odf RpcClient libarary, including Router and Services query and command
    /// 
    /// THREAD SAFETY:
    /// - Instance methods are thread-safe and support concurrent access
    /// 
    ///  LIFECYCLE:
    ///  - _inUse atomically claims instance from client pool
    ///  - _disposeState prevents double-disposal using Interlocked.CompareExchange
    ///  - Disposed instances become unusable and should be discarded
    ///  - Always dispose instances to prevent resource leaks
    /// 
    /// </summary>
    public class RpcClientODF : IDisposable
    {
        /// <summary>
        /// Client for the router endpoint. String commands go directly to it, while binary commands
        /// use it only to look up each service's endpoint.
        /// </summary>
        private readonly RpcClientImpl _router;
        /// <summary>
        /// Maps a service name to its endpoint. It is filled from router replies and cleared only
        /// by Dispose; a failed lookup is not kept.
        /// </summary>
        private readonly ConcurrentDictionary<string, string> _srv2endpoint;
        /// <summary>
        /// One RpcClientImpl per endpoint, created on first use and shared by every service that
        /// resolves to that endpoint.
        /// </summary>
        private readonly ConcurrentDictionary<string, RpcClientImpl> _endpoint2client;

        // Client pool management
        private static readonly List<RpcClientODF> _clientPool = new List<RpcClientODF>();
        private static readonly object _poolLock = new object();

        // Pool capacity limit
        private const int kSizeClientPool = 8;

        // Lock object for thread-safe GetEndpointByService operations
        private readonly object _routerQueryLock = new object();

        // Thread safety and resource management tracking
        private int _disposeState = 0; // 0 = not disposed, 1 = disposed 
        /// <summary>
        /// Claimed and released with Interlocked operations. Every claim in GetNewClient also
        /// happens under _poolLock.
        /// </summary>
        private int _inUse = 0;        // 0 = free, 1 = claimed by a caller

        /// <summary>
        /// Private, so every instance comes from GetNewClient and is tracked in the pool until
        /// Dispose removes it.
        /// </summary>
        private RpcClientODF()
        {
            _router = new RpcClientImpl(RpcClient.DeviceFrameworkEndpoint);
            _srv2endpoint = new ConcurrentDictionary<string, string>();
            _endpoint2client = new ConcurrentDictionary<string, RpcClientImpl>();
        }

        /// <summary>
        /// GetNewClient - Factory method to obtain a client instance from the pool.
        /// 
        /// Thread Safety:
        /// - Atomic claim using Interlocked.CompareExchange prevents double-claims
        ///
        /// Usage:
        /// var client = RpcClientODF.GetNewClient();
        /// if (client == null) { /* Pool is full */ } 
        /// using (client) { /* Use client to make RPC calls */ }
        /// </summary>
        /// <returns>RpcClientODF instance or null if pool is full</returns>
        public static RpcClientODF GetNewClient()
        {
            // The scan, count check and Add all run under _poolLock, so they cannot race and the
            // pool never grows past kSizeClientPool (8) instances.
            lock (_poolLock)
            {
                // Try to find an available instance
                foreach (var client in _clientPool)
                {
                    // Atomic claim - prevents double-claims
                    if (Interlocked.CompareExchange(ref client._inUse, 1, 0) == 0 &&
                        client._disposeState == 0)
                    {
                        return client;
                    }
                }

                // Create new instance if we haven't reached capacity
                if (_clientPool.Count < kSizeClientPool)
                {
                    var odf = new RpcClientODF();
                    // Mark as in-use atomically before exposing to callers
                    Interlocked.Exchange(ref odf._inUse, 1);
                    _clientPool.Add(odf);

                    return odf;
                }

                // Returns null when all 8 pooled instances are claimed, so callers must check for
                // it.
                return null;
            }
        }

        private int EnsureClientConnected(RpcClientImpl client)
        {
            // After Dispose, every request path that reaches here throws ObjectDisposedException
            // instead of returning an error code.
            if (_disposeState != 0)
                throw new ObjectDisposedException(nameof(RpcClientODF));

            // OpenConnection returns NoError without a native call when the connection is already
            // open, so this is cheap to call before each request.
            return client.OpenConnection();
        }

        private string GetEndpointByService(string serviceProvider)
        {
            string endpoint = string.Empty;
            // JsonConvert.ToString quotes and escapes the name, so a name such as a"b is sent as
            // "a\"b" and the message stays valid JSON.
            if (_router.ExecuteCommand("RouterService", 0x10, "{\"svcProvider\":" + Newtonsoft.Json.JsonConvert.ToString(serviceProvider) + "}", null, out endpoint) == ClientErrors.NoError)
            {
                // When the router call fails, ExecuteCommand leaves endpoint null, and that null
                // is what this method returns.
                if (!string.IsNullOrEmpty(endpoint))
                {
                    // The endpoint is cut out of the reply by position. Example: {"e":"abc"} has
                    // length 11 and the separator starts at 3, so the substring starts at 6 with
                    // length 11-6-2 = 3, giving abc. If the separator is missing, the whole reply
                    // is returned as the endpoint.
                    int k = endpoint.IndexOf("\":\"");
                    if (k != -1)
                    {
                        endpoint = endpoint.Substring(k+3, endpoint.Length-(k+3)-2);
                    }
                }

            }
            return endpoint;
        }

        private string GetEndpointByServiceThreadSafe(string serviceProvider)
        {
            // GetOrAdd may run its factory on several threads for the same key. This lock
            // serializes router queries, and the check below reuses a value another thread has
            // already stored.
            lock (_routerQueryLock)
            {
                // Double-check if endpoint was resolved while waiting for lock
                if (_srv2endpoint.TryGetValue(serviceProvider, out string endpoint))
                    return endpoint;

                // A router connection failure yields null, which the binary callers report as
                // UnknownService.
                if (EnsureClientConnected(_router) != ClientErrors.NoError)
                    return null;

                return GetEndpointByService(serviceProvider);
            }
        }

        private RpcClientImpl GetOrCreateClientForEndpoint(string endpoint)
        {
            // In a race the factory may run twice, but only one RpcClientImpl is stored and
            // returned. The other is discarded without being opened.
            return _endpoint2client.GetOrAdd(endpoint, (ep) =>
            {
                return new RpcClientImpl(ep);
            });
        }

        /// <summary>
        /// Sends an RPC command using a json message. Works for string based rpc services.
        /// </summary>
        /// <param name="serviceProvider">
        /// ServiceProvider is the name of the Service server providing a single endpoint.
        /// </param>
        /// <param name="command">
        /// A integer value to define a target command. 
        /// </param>
        /// <param name="message">
        /// Json formatted string as defined by each target endpoint server.
        /// </param>
        /// <param name="response">
        /// Return response of calling endpoint, expected to be json formatted string.
        /// </param>
        /// <returns>
        /// int, return error code for any issue on the RPC exchange. 0 indicates success
        /// </returns>
        public int ExecuteCommand(string serviceProvider, uint command, string message, RpcProgressCallback cb, out string response)
        {
            // response stays null if the router cannot be connected.
            response = null;

            int error = EnsureClientConnected(_router);
            if (error != ClientErrors.NoError)
                return error;

            // Use query router as others route through it.
            return _router.ExecuteCommand(serviceProvider, command, message, cb, out response);
        }

        public int ExecuteCommand(string serviceProvider, uint command, string message, out string response)
        {
            return ExecuteCommand(serviceProvider, command, message, null, out response);
        }

        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message)
        {
            // Task.Run moves the blocking native call onto a thread-pool thread. The result
            // carries the status and the message, which is null on failure.
            return await Task.Run(() =>
            {
                string outMessage;
                int status = ExecuteCommand(serviceProvider, command, message, null, out outMessage);
                return new RpcClientResult()
                {
                    Status = status,
                    Message = outMessage
                };
            });
        }

        public async Task<RpcClientResult> ExecuteCommandAsync(string serviceProvider, uint command, string message, RpcProgressCallback cb)
        {
            return await Task.Run(() =>
            {
                string outMessage;
                int status = ExecuteCommand(serviceProvider, command, message, cb, out outMessage);
                return new RpcClientResult()
                {
                    Status = status,
                    Message = outMessage
                };
            });
        }


        /// <summary>
        /// ExecuteCommandBinary: Executes RPC command using byte[] buffers.
        /// 
        /// </summary>
        /// <param name="serviceProvider">Target service provider.</param>
        /// <param name="command">Command identifier.</param>
        /// <param name="inBuf">Input data as byte array (may be null).</param>
        /// <param name="cb">Optional progress callback.</param>
        /// <param name="outBuf">Output data as byte array (or empty array on no response).</param>
        /// <returns>Integer error code (0 indicates success).</returns>
        public int ExecuteCommandBinary(string serviceProvider, uint command, byte[] inBuf,
                                        RpcProgressCallback cb, out byte[] outBuf)
        {
            // outBuf stays null, not empty, when the service is unknown or the connection fails;
            // only the inner call replaces it with an array.
            outBuf = null;

            // Map service to client instance
            string endpoint = _srv2endpoint.GetOrAdd(serviceProvider, (svc) =>
            {
                // Whatever this returns, null or empty included, is stored in the map. A service
                // that fails to resolve is removed again below, so the next call asks the router
                // once more.
                return GetEndpointByServiceThreadSafe(svc);
            });

            if (string.IsNullOrEmpty(endpoint))
            {
                _srv2endpoint.TryRemove(new KeyValuePair<string, string>(serviceProvider, endpoint));
                return ClientErrors.UnknownService;
            }

            // Get appropriate client instance
            var client = GetOrCreateClientForEndpoint(endpoint);
            if (client == null)
                throw new OutOfMemoryException($"Unable to create RpcClientImpl for endpoint: {endpoint}");

            // Ensure client connection
            int error = EnsureClientConnected(client);
            if (error != ClientErrors.NoError)
                return error;

            // Make the RPC call
            return client.ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out outBuf);
        }

        /// <summary>
        /// Convenience overload without progress callback for byte[] buffers.
        /// </summary>
        public int ExecuteCommandBinary(string serviceProvider, uint command, byte[] inBuf, out byte[] outBuf)
        {
            return ExecuteCommandBinary(serviceProvider, command, inBuf, null, out outBuf);
        }

        /// <summary>
        /// Executes command using RawBuffer for input and output buffers. Use RawBuffer version for large binary data
        /// to utilize optimal memory management.
        /// </summary>
        /// <param name="serviceProvider">Target service provider.</param>
        /// <param name="command">Command identifier.</param>
        /// <param name="inBuf">Input data as RawBuffer (may be null).</param>
        /// <param name="cb">Optional progress callback.</param>
        /// <param name="response">Output data as RawBuffer (or empty buffer on no response).</param>
        /// <returns>Integer error code (0 indicates success).</returns>
        public int ExecuteCommandBinary(string serviceProvider, uint command, RawBuffer inBuf,
                                        RpcProgressCallback cb, out RawBuffer response)
        {
            // Unlike the byte[] overload, response is a non-null empty buffer on every early
            // return.
            response = new RawBuffer();

            // Map service to client instance
            string endpoint = _srv2endpoint.GetOrAdd(serviceProvider, (svc) =>
            {
                return GetEndpointByServiceThreadSafe(svc);
            });

            if (string.IsNullOrEmpty(endpoint))
            {
                _srv2endpoint.TryRemove(new KeyValuePair<string, string>(serviceProvider, endpoint));
                return ClientErrors.UnknownService;
            }

            // Get appropriate client instance
            var client = GetOrCreateClientForEndpoint(endpoint);
            if (client == null)
                throw new OutOfMemoryException($"Unable to create RpcClientImpl for endpoint: {endpoint}");

            // Ensure client connection
            int error = EnsureClientConnected(client);
            if (error != ClientErrors.NoError)
                return error;

            // Make the RPC call
            return client.ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out response);
        }

        /// <summary>
        /// Convenience overload without progress callback for RawBuffer.
        /// </summary>
        public int ExecuteCommandBinary(string serviceProvider, uint command, RawBuffer inBuf, out RawBuffer response)
        {
            return ExecuteCommandBinary(serviceProvider, command, inBuf, null, out response);
        }

        /// <summary>
        /// Async RPC execution with byte[] buffers.
        /// </summary>
        public async Task<RpcClientBinaryArrayResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command,
                                                                                 byte[] inBuf)
        {
            return await ExecuteCommandBinaryAsync(serviceProvider, command, inBuf, null);
        }

        /// <summary>
        /// Async RPC execution with byte[] buffers and progress callback.
        /// </summary>
        public async Task<RpcClientBinaryArrayResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command,
                                                                                 byte[] inBuf, RpcProgressCallback cb)
        {
            return await Task.Run(() =>
            {
                byte[] outBuf;
                int status = ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out outBuf);

                return new RpcClientBinaryArrayResult
                {
                    Status = status,
                    Data = outBuf
                };
            });
        }

        /// <summary>
        /// Async RPC execution with RawBuffer.
        /// </summary>
        public async Task<RpcClientBinaryResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command,
                                                                            RawBuffer inBuf)
        {
            return await ExecuteCommandBinaryAsync(serviceProvider, command, inBuf, null);
        }

        /// <summary>
        /// Async RPC execution with RawBuffer and progress callback.
        /// </summary>
        public async Task<RpcClientBinaryResult> ExecuteCommandBinaryAsync(string serviceProvider, uint command,
                                                                            RawBuffer inBuf, RpcProgressCallback cb)
        {
            return await Task.Run(() =>
            {
                RawBuffer outBuf;
                int status = ExecuteCommandBinary(serviceProvider, command, inBuf, cb, out outBuf);

                return new RpcClientBinaryResult
                {
                    Status = status,
                    Buf = outBuf
                };
            });
        }

        /// <summary>
        /// Only the first call does the work; later calls return at once.
        /// </summary>
        public void Dispose()
        {
            // Prevent double disposal
            if (Interlocked.CompareExchange(ref _disposeState, 1, 0) == 0)
            {
                try
                {
                    // Mark all associated clients as not in use
                    foreach (var kvp in _endpoint2client)
                    {
                        if (kvp.Value != null)
                        {
                            // Only the flags are reset here; the connections of these clients are
                            // not closed.
                            kvp.Value.inUse = false;
                        }
                    }

                    // Clear collections
                    _endpoint2client.Clear();

                    // Mark router as not in use
                    if (_router != null)
                    {
                        _router.inUse = false;
                    }

                    // Clear service endpoint mappings
                    _srv2endpoint.Clear();

                    // Cleanup Client Pool
                    lock (_poolLock)
                    {
                        // The instance is removed from the pool before _inUse is reset, so
                        // GetNewClient never hands out a disposed instance.
                        _clientPool.Remove(this);
                    }
                    Interlocked.Exchange(ref _inUse, 0);
                }
                catch
                {
                    // Ignore disposal exceptions to prevent cascade failures
                    // Logging should be handled at a higher level if needed
                }
            }
        }
    }
}
