using Ixvevo.Bridge.Client.Error;
using Ixvevo.Bridge.Logging;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace Ixvevo.Bridge.Client
{
    /// <summary>
    /// Wraps one native RPC connection to a single endpoint. Open and close are serialized by
    /// lockObj. The command methods only check connectionOpen and read the context handle under
    /// the lock and then make the native call outside it, so several commands on one instance can
    /// be in flight together.
    /// </summary>
    internal class RpcClientImpl
    {
        internal bool inUse;
        /// <summary>
        /// Maps an endpoint name to its event source. The map is built once on first use and shared
        /// by every instance; after that it is only read.
        /// </summary>
        private static readonly Lazy<Dictionary<string, IHsaEventSource>> loggers =
            new Lazy<Dictionary<string, IHsaEventSource>>(() => new Dictionary<string, IHsaEventSource>
            {
                { RpcClient.SysInfoEndpoint, SystemInformationEventSource.Log },
                { RpcClient.AppHelperEndpoint, ApplicationHelperEventSource.Log },
                { RpcClient.NetworkEndpoint, NetworkEventSource.Log },
                { RpcClient.OmenEndpoint, OmenEventSource.Log },
                { RpcClient.DiagnosticsEndpoint, DiagnosticsEventSource.Log },
                { RpcClient.PerfAdvisorEndpoint, PerfAdvisorEventSource.Log },
            });


        /// <summary>
        /// Capacity in characters of the buffer that the native open call fills with server-info
        /// JSON. The same constant is also passed as the size argument, so the two always agree.
        /// </summary>
        private const int ServerInfoMaxSize = 128;

        private readonly object lockObj = new object();
        private string endpoint;
        private string clientId;
        /// <summary>
        /// Each handle field points at a pointer-sized block of unmanaged memory owned by this
        /// instance. The native open call writes the binding and context handles into these blocks.
        /// Zero means the block is not allocated.
        /// </summary>
        private IntPtr pBindingHandle;
        private IntPtr ppContextHandle;
        private bool connectionOpen;
        private IHsaEventSource Logger;

        internal RpcClientImpl(string rpcEndpoint)
        {
            endpoint = rpcEndpoint;
            inUse = false;
            // Endpoints not in the map fall back to the system-information logger, so Logger is
            // never null. The router endpoint used by RpcClientODF is one such case.
            Logger = loggers.Value.ContainsKey(endpoint) ? loggers.Value[endpoint] : loggers.Value[RpcClient.SysInfoEndpoint];
            // Default client id for the overloads that take none. The overload with a clientId
            // replaces it before opening, and the new value stays for later reopens.
            clientId = "debug";
            pBindingHandle = IntPtr.Zero;
            ppContextHandle = IntPtr.Zero;
            connectionOpen = false;
            //RPC Server Info
            RpcServerInfo = new ServerInfo();
        }

        /// <summary>
        /// Releases the native connection and the handle blocks if the owner never called
        /// CloseConnection. Calling CloseConnection again after an explicit close is harmless
        /// because the handles are zeroed once freed.
        /// </summary>
        ~RpcClientImpl()
        {
            CloseConnection();
        }


        /// <summary>
        /// RPC Server Info
        /// </summary>
        public ServerInfo RpcServerInfo { get; private set; }


        /// <summary>
        /// OpenConnection - Function to enable the use of the RpcClient. Function must
        /// be called before sending any commands. 
        /// </summary>
        /// <returns>
        /// Returns error code as an int.
        /// </returns>
        public int OpenConnection()
        {
            var error = ClientErrors.NoError;

            // Open and close share this lock, so a close cannot free the handle blocks while the
            // native open is writing into them.
            lock (lockObj)
            {
                //Memory allocation
                AllocateHandles();
                // The handles are allocated before the state check because CloseConnection frees
                // and zeroes them, and a reopen needs fresh blocks. When the connection is already
                // open, nothing else happens and the method returns NoError without calling native
                // code.
                if (!connectionOpen)
                {
                    //Define string builder to handle returns
                    var serverInfo = new StringBuilder(ServerInfoMaxSize);
                    //RPC Connection
                    error = NativeMethods.OpenRpcConnection(endpoint, clientId, ServerInfoMaxSize, serverInfo, pBindingHandle, ppContextHandle);

                    // Server info is parsed only on success with a non-empty reply. Otherwise
                    // RpcServerInfo keeps its previous value, which starts as a ServerInfo with a
                    // null version.
                    if (error == ClientErrors.NoError && serverInfo.Length > 0)
                    {
                        try
                        {
                            RpcServerInfo = Newtonsoft.Json.JsonConvert.DeserializeObject<ServerInfo>(serverInfo.ToString(), new ServerInfoConverter());
                        }
                        catch (System.Exception ex)
                        {
                            // A parse failure does not fail the open. The connection still counts
                            // as open, and the out overloads then return a null ServerInfo.
                            Logger.Error($"Deserializing ServerInfo json failed with message: {ex.Message}");
                            RpcServerInfo = null;
                        }
                    }
                    // On failure the handle blocks stay allocated. The next OpenConnection reuses
                    // them, and CloseConnection frees them even though the connection never
                    // opened.
                    connectionOpen = (error == ClientErrors.NoError);
                    Logger.Info("RpcClient.OpenRpcConnection returning with status " + error);
                }
            }
            return error;
        }


        /// <summary>
        /// OpenConnection - Function to enable the use of the RpcClient. Function must
        /// be called before sending any commands. 
        /// </summary>
        /// <param name="serverInfo">
        /// Server information passed back from RPC server. This parameter can be null if you do not need the server information. 
        /// </param>
        /// <returns>
        /// Returns error code as an int.
        /// </returns>
        public int OpenConnection(out ServerInfo serverInfo)
        {
            // Reports RpcServerInfo as it stands after the call, which may be null or a value left
            // over from an earlier open.
            int error = OpenConnection();
            serverInfo = RpcServerInfo;
            return error;
        }
        /// <summary>
        /// OpenConnection - Function to enable the use of the RpcClient. Function must
        /// be called before sending any commands. 
        /// </summary>
        /// <param name="serverInfo">
        /// Server information passed back from RPC server. This parameter can be null if you do not need the server information. 
        /// </param>
        /// <param name="clientId">
        /// clientId for the client connection. This parameter will be used to restore a timed out connection.
        /// Care should be taken to make sure a the clientId isnt used in different client instances at the same time
        /// otherwise unpredictable behavior can occur. clientId must be 32 characters in length for transmission to server.
        /// </param>
        /// <returns>
        /// Returns error code as an int.
        /// </returns>
        public int OpenConnection(out ServerInfo serverInfo, string clientId)
        {
            // Set before opening so it is the id sent to the native open. If the connection is
            // already open, the new id is stored but not sent until a close and reopen.
            this.clientId = clientId;
            int error = OpenConnection();
            serverInfo = RpcServerInfo;
            return error;
        }


        /// <summary>
        /// CloseConnection: Function called to end the use of the RpcClient. OpenConnection 
        /// must be called before issuing more commands. After closing, be sure to deallocate the 
        /// memory held by binding and context handle. 
        /// </summary>
        /// <returns>
        /// Returns error code as an int.
        /// </returns>
        public int CloseConnection()
        {
            var error = ClientErrors.NoError;

            lock (lockObj)
            {
                // Only an open connection is closed natively. Otherwise the method returns NoError
                // but still frees the handle blocks below.
                if (connectionOpen)
                {
                    error = NativeMethods.CloseRpcConnection(pBindingHandle, ppContextHandle);
                    connectionOpen = false;
                }
                Logger.Info("RpcClient.CloseRpcConnection returning with status " + error);
                // Runs on every call, so later commands fail with ConnectionNotOpen until
                // OpenConnection allocates new blocks and reconnects.
                DeallocateHandles();
            }
            return error;
        }


        /// <summary>
        /// ExecuteCommand: Function utilized to execute commands on the RpcServer.
        /// Communication with the HP_SYSINFO_SERVICE can be over streaming or non-streaming.
        /// </summary>
        /// <param name="serviceProvider">
        ///  Name of target service provider
        /// </param>
        /// <param name="command">
        /// Integer value to target the command. Meaning of value is dependent
        /// on each service provider. Refer to Universal Platform Interface specification
        /// for lists of commands and targets.
        /// </param>
        /// <param name="message">
        /// String parameter to be sent to the service. The string will be in json form
        /// in order to allow sending multiple parameters, however the meaning of the
        /// string contens is dependent on the commad being issued. See the Universal
        /// Platform Interface Specification for the commands and target communication.
        /// </param>
        /// <param name="cb">
        /// Input parameter for reporting progress of command that may take a while, if supported.
        /// can be null if no progress updates are needed.
        /// </param>
        /// <param name="response">
        /// The return of the command as a string in json format or string. See Universal
        /// Platform Interface Specfication for command and expected response.
        /// </param>
        /// <returns>
        /// Returns error code as an int.
        /// </returns>
        public int ExecuteCommand(string serviceProvider, uint command, string message, RpcProgressCallback cb, out string response)
        {
            IntPtr pResponse = IntPtr.Zero;
            int error = ClientErrors.NoError;

            // Initialize the response
            response = null;

            // Check for null string message
            if (string.IsNullOrEmpty(serviceProvider) || message == null)
            {
                // An empty message string is accepted; only a null message is rejected, along with
                // a null or empty service name.
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            IntPtr contextHandle;
            lock (lockObj)
            {
                // The lock covers only this check and the handle read, so a close cannot free the
                // handle block in between; the native call below runs without holding it.
                if (!connectionOpen)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }
                // ppContextHandle holds the context handle written by the native open; this reads
                // the handle value out of that block.
                contextHandle = (IntPtr)Marshal.PtrToStructure(ppContextHandle, typeof(IntPtr));
            }

            // Allocate for response
            try
            {
                // One pointer-sized slot into which the native call writes the address of its
                // UTF-16 reply string. The slot itself is freed in the finally block.
                pResponse = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            }
            catch (OutOfMemoryException)
            {
                Logger.Error(ClientErrors.Errors[ClientErrors.OutOfMemory]);
                return ClientErrors.OutOfMemory;
            }

            try
            {
                CommandCallback callback = null; // null function pointer in case no callback passed
                if (cb != null)
                {
                    // Exceptions thrown by the caller's callback are logged and dropped here, so
                    // they never propagate back into the native code that invokes it.
                    callback = (string data) =>
                    {
                        try
                        {
                            cb(data);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Error("Supplied callback threw exception: " + ex.Message);
                        }
                    };
                }


                Logger.Info("Calling NativeMethods.RpcExecuteCommand");
                // Fire the call
                error = NativeMethods.RpcExecuteCommand(contextHandle, serviceProvider, command, message, callback, pResponse);
                Logger.Info("NativeMethods.RpcExecuteCommand returned");

                // Evaluate response
                if (error == ClientErrors.NoError)
                {
                    // The reply is copied into a managed string first and the native string is
                    // freed afterwards; the pointer is no longer valid once freed.
                    IntPtr pMessage = (IntPtr)Marshal.PtrToStructure(pResponse, typeof(IntPtr));
                    response = Marshal.PtrToStringUni(pMessage);
                    NativeMethods.RpcUserFreeMem(pMessage);
                }
                else
                {
                    Logger.Error("NativeMethods.RpcExecuteCommand returned with status " + error);
                }
            }
            catch (Exception ex)
            {
                // Any managed exception around the native call, for example while reading the
                // reply, is mapped to this code, and response stays null.
                error = ClientErrors.ExceptionMakingNativeCall;
                Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + ex.Message);
            }
            finally
            {
                // Free the allocated response buffer
                Marshal.FreeHGlobal(pResponse);
            }
            return error;
        }




        /// <summary>
        /// "ExecuteCommandBinary" : Function utilized to execute commands on the RpcServer where both input and output are  a byte buffer.
        /// Communication with the HP_SYSINFO_SERVICE can be over streaming or non-streaming.
        /// </summary>
        /// <param name="serviceProvider">
        ///  Name of target service provider
        /// </param>
        /// <param name="command">
        /// Integer value to target the command. Meaning of value is dependent
        /// on each service provider. Refer to Universal Platform Interface specification
        /// for lists of commands and targets.
        /// </param>
        /// <param name="inBuf">
        /// Input buffer being sent with command, can be null if no input buffer needed.
        /// </param>
        /// <param name="cb">
        /// Input parameter for reporting progress of command that may take a while, if supported.
        /// can be null if no progress updates are needed.
        /// </param>
        /// <param name="response">
        /// out parameter for response buffer containing rusult of the command.
        /// </param>
        /// <returns>
        /// int for error code.
        /// </returns>
        public int ExecuteCommandBinary(string serviceProvider, uint command, RawBuffer inBuf, RpcProgressCallback cb, out RawBuffer response)
        {
            int error = ClientErrors.NoError;
            // Callers always get a non-null RawBuffer. It is empty when validation, the connection
            // check or the native call fails.
            response = new RawBuffer();

            // Check for null string message
            if (string.IsNullOrEmpty(serviceProvider))
            {
                // Unlike ExecuteCommand, there is no message check here. A null inBuf is allowed
                // and is sent as size 0 with a null pointer.
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            IntPtr contextHandle;
            lock (lockObj)
            {
                if (!connectionOpen)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }
                contextHandle = (IntPtr)Marshal.PtrToStructure(ppContextHandle, typeof(IntPtr));
            }

            try
            {
                CommandCallback callback = null; // null function pointer in case no callback passed
                if (cb != null)
                {
                    callback = (string data) =>
                    {
                        try
                        {
                            cb(data);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Error("Supplied callback threw exception: " + ex.Message);
                        }
                    };
                }

                Logger.Info("Calling NativeMethods.RpcExecuteCommandBinary");
                // Fire the call
                uint inSize = (inBuf is null) ? 0 : inBuf.Size;
                // The pointer from Data() goes straight to native code, so inBuf must stay alive
                // and unchanged until the call returns.
                IntPtr inData = (inBuf is null) ? IntPtr.Zero : inBuf.Data();

                uint outSize;
                IntPtr outData;
                error = NativeMethods.RpcExecuteCommandBinary(contextHandle, serviceProvider, command,
                    inSize, inData, callback, out outSize, out outData);
                Logger.Info("NativeMethods.RpcExecuteCommandBinary returned");

                // Evaluate response
                if (error == ClientErrors.NoError)
                {
                    // Wraps the native output pointer and size; this method makes no copy of the
                    // data itself.
                    response = new RawBuffer(outData, outSize);
                }
                else
                {
                    Logger.Error("NativeMethods.RpcExecuteCommandBinary returned with status " + error);
                }
            }
            catch (Exception ex)
            {
                error = ClientErrors.ExceptionMakingNativeCall;
                Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + ex.Message);
            }
            return error;
        }



        /// <summary>
        /// "ExecuteCommandBinary" : Function utilized to execute commands on the RpcServer where both input and output are  a byte array.
        /// Communication with the HP_SYSINFO_SERVICE can be over streaming or non-streaming.
        /// </summary>
        /// <param name="serviceProvider">
        ///  Name of target service provider
        /// </param>
        /// <param name="command">
        /// Integer value to target the command. Meaning of value is dependent
        /// on each service provider. Refer to Universal Platform Interface specification
        /// for lists of commands and targets.
        /// </param>
        /// <param name="inBuf">
        /// Input buffer being sent with command, can be null if no input buffer needed.
        /// </param>
        /// <param name="cb">
        /// Input parameter for reporting progress of command that may take a while, if supported.
        /// can be null if no progress updates are needed.
        /// </param>
        /// <param name="response">
        /// out parameter for response buffer containing rusult of the command.
        /// </param>
        /// <returns>
        /// int for error code.
        /// </returns>
        public int ExecuteCommandBinary(string serviceProvider, uint command, byte[] inBuf, RpcProgressCallback cb, out byte[] response)
        {
            int error = ClientErrors.NoError;
            // Callers get an empty array, never null, on every failure path of this method.
            response = Array.Empty<byte>();

            // Check for null string message
            if (string.IsNullOrEmpty(serviceProvider))
            {
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            IntPtr contextHandle;
            lock (lockObj)
            {
                if (!connectionOpen)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }
                contextHandle = (IntPtr)Marshal.PtrToStructure(ppContextHandle, typeof(IntPtr));
            }

            IntPtr ptrOut = IntPtr.Zero;
            uint outSize = 0;
            try
            {

                CommandCallback callback = null; // null function pointer in case no callback passed
                if (cb != null)
                {
                    callback = (string data) =>
                    {
                        try
                        {
                            cb(data);
                        }
                        catch (System.Exception ex)
                        {
                            Logger.Error("Supplied callback threw exception: " + ex.Message);
                        }
                    };
                }

                // A null inBuf is passed as a null array with size 0.
                uint inSize = (uint)((inBuf == null) ? 0 : inBuf.Length);
                Logger.Info("Calling NativeMethods.RpcExecuteCommandBinaryB");

                error = NativeMethods.RpcExecuteCommandBinaryB(contextHandle, serviceProvider, command,
                    inSize, inBuf, callback, out outSize, out ptrOut);
                Logger.Info("NativeMethods.RpcExecuteCommandBinaryB returned");

                if (error == ClientErrors.NoError)
                {
                    if (ptrOut != IntPtr.Zero)
                    {
                        // A managed array holds at most int.MaxValue elements, so larger replies
                        // are refused. The return inside the try still runs the finally block,
                        // which frees ptrOut.
                        if (outSize > int.MaxValue)
                        {
                            // Array size limited to Int32.MaxValue
                            Logger.Error("Response size too large: " + outSize);
                            error = ClientErrors.ResponseTooLarge;
                            return error;
                        }
                        
                        // A zero size with a non-null pointer yields the empty array, and the
                        // pointer is still freed below.
                        if (outSize > 0)
                        {
                            response = new byte[outSize];
                            Marshal.Copy(ptrOut, response, 0, (int)outSize);
                        }
                    }
                    else if (outSize > 0)
                    {
                        // A non-zero size with no data is treated as a failed native call, not
                        // returned as an empty success.
                        Logger.Error("Native returned non-zero size with null pointer.");
                        error = ClientErrors.ExceptionMakingNativeCall;
                    }
                }
                else
                {
                    Logger.Error("NativeMethods.RpcExecuteCommandBinaryB returned with status " + error);
                }
            }
            catch (Exception ex)
            {
                error = ClientErrors.ExceptionMakingNativeCall;
                Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + ex.Message);
            }
            finally
            {
                // Runs on every path after the native call, including ResponseTooLarge and
                // exceptions, so the native reply buffer is released once.
                if (ptrOut != IntPtr.Zero)
                {
                    NativeMethods.RpcUserFreeMem(ptrOut);
                }
            }
            return error;
        }





        /// <summary>
        /// ExecuteCommandEx: Execute commands for services supporting extended request/response formats
        /// (streaming or non-streaming).
        /// </summary>
        /// <param name="serviceProvider">Name of target service provider</param>
        /// <param name="command">Integer command identifier</param>
        /// <param name="message">Input JSON string (may be empty). Never null.</param>
        /// <param name="inBuf">Optional input RawBuffer (may be null or Size==0).</param>
        /// <param name="progressCb">Optional progress callback for streaming progress strings.</param>
        /// <param name="dataCb"> Callback to report binary data (optional).</param>
        /// <param name="outMessage">Out: final key/single JSON response (may be empty but non-null on success)</param>
        /// <param name="outBuf">Out: final binary response (may be Size==0 on success)</param>
        /// <returns>int error code (0 on success)</returns>
        public int ExecuteCommandEx(string serviceProvider, uint command, string message, RawBuffer inBuf,
            RpcProgressCallback progressCb, RpcDataCallback dataCb, out string outMessage, out RawBuffer outBuf)
        {
            // The out values start as null and an empty RawBuffer, and outMessage stays null on
            // any failure.
            outMessage = null;
            outBuf = new RawBuffer();
            int error = ClientErrors.NoError;

            // Input validation
            if (string.IsNullOrEmpty(serviceProvider) || message == null)
            {
                // As with ExecuteCommand, an empty message passes and a null one fails.
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            IntPtr contextHandle;
            lock (lockObj)
            {
                if (!connectionOpen)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }
                // context handle established by OpenRpcConnection
                contextHandle = (IntPtr)Marshal.PtrToStructure(ppContextHandle, typeof(IntPtr));
            }

            // Local handles and wrappers
            IntPtr pOutMessage = IntPtr.Zero;
            IntPtr pOutDataPtr = IntPtr.Zero;
            uint outDataSize = 0;
            // A wrapper left null is passed to native code as a null function pointer when the
            // caller gives no callback.
            CommandCallback callbackWrapper = null;
            CommandDataCallback dataCallbackWrapper = null;

            try
            {
                // Allocate memory area where return message pointer will be stored
                pOutMessage = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));

                // --- Progress callback wrapper (string progress payload) ---
                if (progressCb != null)
                {
                    callbackWrapper = (string s) =>
                    {
                        try
                        {
                            progressCb(s);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Progress callback threw: " + ex.Message);
                        }
                    };
                }

                // --- Data callback wrapper: marshal native pointer -> byte[] and forward ---
                if (dataCb != null)
                {
                    // Each native data chunk is copied into a fresh array, so the consumer never
                    // holds a pointer into native memory after the callback returns.
                    dataCallbackWrapper = (IntPtr ptr, uint size) =>
                    {
                        // Guard: skip null notifications or empty payloads
                        if (ptr == IntPtr.Zero || size == 0) return;

                        try
                        {
                            // Avoid accidental overflow when marshaling; practically this shouldn't happen.
                            if (size > int.MaxValue)
                            {
                                // Only this chunk is dropped; the command keeps running and its
                                // status is unaffected.
                                Logger.Error("Data callback size too large: " + size);
                                return;
                            }

                            // Copy unmanaged data into managed byte[] for callback consumer.
                            // Marshal.Copy is the safe API for reading unmanaged memory.
                            byte[] arr = new byte[(int)size];
                            Marshal.Copy(ptr, arr, 0, (int)size);

                            // Forward copied array. Do NOT free 'ptr' here — the native
                            // side owns the buffer semantics and may require an explicit free later.
                            dataCb(arr);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Data callback processing threw: " + ex.Message);
                        }
                    };
                }

                // Determine input buffer parameters
                uint inSize = (inBuf == null) ? 0u : inBuf.Size;
                // A null inBuf becomes size 0 with a null pointer. An inBuf with Size 0 passes its
                // own pointer with size 0.
                IntPtr inData = (inBuf == null) ? IntPtr.Zero : inBuf.Data();

                Logger.Info("Calling NativeMethods.RpcExecuteCommandEx");
                error = NativeMethods.RpcExecuteCommandEx(
                    contextHandle,
                    serviceProvider,
                    command,
                    message,
                    inSize,
                    inData,
                    callbackWrapper,
                    dataCallbackWrapper,
                    pOutMessage,
                    out outDataSize,
                    out pOutDataPtr);
                Logger.Info("NativeMethods.RpcExecuteCommandEx returned");

                // Evaluate result
                if (error == ClientErrors.NoError)
                {
                    // The slot holds the address of the native reply string: copy the string,
                    // then free it. The slot itself is freed in the finally block.
                    if (pOutMessage != IntPtr.Zero)
                    {
                        IntPtr pMessage = (IntPtr)Marshal.PtrToStructure(pOutMessage, typeof(IntPtr));
                        outMessage = Marshal.PtrToStringUni(pMessage);
                        NativeMethods.RpcUserFreeMem(pMessage);
                    }

                    // Marshal binary out data if present.
                    if (pOutDataPtr != IntPtr.Zero)
                    {
                        // A non-null pointer with size 0 leaves outBuf as the empty RawBuffer
                        // created at entry.
                        if (outDataSize > 0)
                        {
                            outBuf = new RawBuffer(pOutDataPtr, outDataSize);
                        }
                    }
                }
                else
                {
                    // On native failure, outMessage stays null and outBuf stays empty.
                    Logger.Error("RpcExecuteCommandEx returned status " + error);
                }
            }
            catch (Exception ex)
            {
                error = ClientErrors.ExceptionMakingNativeCall;
                Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + ex.Message);
                // On exception, native may have returned allocated memory; release it
                if (pOutDataPtr != IntPtr.Zero)
                {
                    NativeMethods.RpcUserFreeMem(pOutDataPtr);
                    pOutDataPtr = IntPtr.Zero;
                }
            }
            finally
            {
                // Free the slot allocated for the reply string's address
                Marshal.FreeHGlobal(pOutMessage);
            }
            return error;
        }




        /// <summary>
        /// ExecuteUniCommand: Issue Universal Interface commands and safely marshal binary buffers.
        /// </summary>
        /// <param name="serviceProvider">Name of target service provider</param>
        /// <param name="command">Integer command identifier</param>
        /// <param name="inBufType">Type of input buffer (client->server)</param>
        /// <param name="inBuf">Optional input RawBuffer (may be null or Size==0)</param>
        /// <param name="progressCb">Optional progress callback for streaming progress strings</param>
        /// <param name="dataCb">Optional callback to receive binary data streaming</param>
        /// <param name="outBufType">Type of output buffer (server->client)</param>
        /// <param name="outBuf">RawBuffer receiving response data (Size==0 if none)</param>
        /// <returns>int error code (0 on success)</returns>
        public int ExecuteUniCommand(string serviceProvider, uint command, uint inBufType, RawBuffer inBuf,
            RpcProgressCallback progressCb, RpcDataCallback dataCb, out uint outBufType, out RawBuffer outBuf)
        {
            // The buffer type is 0 whenever the method returns before the native call. After the
            // call it holds whatever the native side wrote.
            outBufType = 0;
            outBuf = new RawBuffer(); // guaranteed not null
            int error = ClientErrors.NoError;

            // Input validation
            if (string.IsNullOrEmpty(serviceProvider))
            {
                Logger.Error(ClientErrors.Errors[ClientErrors.NullParameter]);
                return ClientErrors.NullParameter;
            }

            IntPtr contextHandle;
            lock (lockObj)
            {
                if (!connectionOpen)
                {
                    Logger.Error(ClientErrors.Errors[ClientErrors.ConnectionNotOpen]);
                    return ClientErrors.ConnectionNotOpen;
                }
                contextHandle = (IntPtr)Marshal.PtrToStructure(ppContextHandle, typeof(IntPtr));
            }

            IntPtr pOutData = IntPtr.Zero;
            uint outDataSize = 0;

            try
            {
                // Progress callback wrapper
                CommandCallback callbackWrapper = null;
                if (progressCb != null)
                {
                    callbackWrapper = (string s) =>
                    {
                        try { progressCb(s); }
                        catch (Exception ex) { Logger.Error("Progress callback threw: " + ex.Message); }
                    };
                }

                // Data callback wrapper: copy native memory into managed byte[] for the consumer.
                // Native owns and manages the lifetime of callback-provided buffers.
                CommandDataCallback dataCallbackWrapper = null;
                if (dataCb != null)
                {
                    dataCallbackWrapper = (IntPtr ptr, uint size) =>
                    {
                        // Null or empty chunks are skipped without calling dataCb.
                        if (ptr == IntPtr.Zero || size == 0) return;
                        try
                        {
                            if (size > int.MaxValue)
                            {
                                Logger.Error("Data callback size too large: " + size);
                                // An oversized chunk is logged and dropped; the command itself
                                // continues.
                                return;
                            }
                            // Copy unmanaged memory into a managed array and forward ownership
                            // of that copy to the callback consumer. Do NOT free 'ptr' here.
                            byte[] arr = new byte[(int)size];
                            Marshal.Copy(ptr, arr, 0, (int)size);
                            dataCb(arr);
                        }
                        catch (Exception ex)
                        {
                            Logger.Error("Data callback processing threw: " + ex.Message);
                        }
                    };
                }

                // Call native uni-command
                uint inSize = inBuf == null ? 0u : inBuf.Size;
                IntPtr inData = inBuf == null ? IntPtr.Zero : inBuf.Data();
                Logger.Info("Calling NativeMethods.RpcExecuteUniCommand");
                // inBufType and outBufType pass through unchanged; this class does not interpret
                // them.
                error = NativeMethods.RpcExecuteUniCommand(contextHandle, serviceProvider, command,
                    inBufType, inSize, inData, callbackWrapper, dataCallbackWrapper,
                    out outBufType, out outDataSize, out pOutData);
                Logger.Info("NativeMethods.RpcExecuteUniCommand returned");

                if (error == ClientErrors.NoError)
                {
                    // Marshal output data into managed RawBuffer
                    if (pOutData != IntPtr.Zero && outDataSize > 0)
                    {
                        // Output is kept only when both the pointer and the size are non-zero;
                        // otherwise outBuf stays the empty buffer from entry.
                        outBuf = new RawBuffer(pOutData, outDataSize);
                    }
                }
                else
                {
                    Logger.Error("RpcExecuteUniCommand returned status " + error);
                }
            }
            catch (Exception ex)
            {
                error = ClientErrors.ExceptionMakingNativeCall;
                Logger.Error(ClientErrors.Errors[ClientErrors.ExceptionMakingNativeCall] + " - " + ex.Message);
                if (pOutData != IntPtr.Zero)
                {
                    NativeMethods.RpcUserFreeMem(pOutData);
                    pOutData = IntPtr.Zero;
                }
            }
            return error;
        }



        /// <summary>
        /// Allocates only the blocks that are still zero, so repeated OpenConnection calls do not
        /// allocate twice. Each block is pointer-sized: 4 bytes in a 32-bit process and 8 in a
        /// 64-bit one.
        /// </summary>
        private void AllocateHandles()
        {
            if (pBindingHandle == IntPtr.Zero)
            {
                pBindingHandle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            }
            if (ppContextHandle == IntPtr.Zero)
            {
                ppContextHandle = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(IntPtr)));
            }
        }

        /// <summary>
        /// Each field is zeroed after freeing, so a second call, such as the finalizer after an
        /// explicit close, does not free the same block again.
        /// </summary>
        private void DeallocateHandles()
        {
            if (pBindingHandle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(pBindingHandle);
                pBindingHandle = IntPtr.Zero;
            }
            if (ppContextHandle != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(ppContextHandle);
                ppContextHandle = IntPtr.Zero;
            }
        }
    }
}
