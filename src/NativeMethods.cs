/*
 * Declares the entry points of the native RPC client library and wraps native memory in a
 * disposable buffer. Each command call passes a context handle, a service provider name and a
 * command code, plus text or a pointer-and-size payload, with optional progress or data callbacks.
 * Binary results come back as a size and pointer pair. RawBuffer holds such a block and frees it
 * with RpcUserFreeMem on Dispose or finalization, and the blocks it allocates itself come from
 * RpcUserAllocMem, so both sides use the library's own allocator.
 */
using System;
using System.Runtime.InteropServices;

namespace Ixvevo.Bridge.Client
{
    internal class NativeMethods
    {
        /// <summary>
        /// The StringBuilder is marshalled as a writable wide-character buffer, and serverInfoSize
        /// tells the native side how many characters it may write, so the builder needs at least
        /// that capacity. The int result is the native status code.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int OpenRpcConnection(
            [MarshalAs(UnmanagedType.LPWStr)] string endpoint,
            [MarshalAs(UnmanagedType.LPWStr)] string clientId,
            int serverInfoSize,
            [MarshalAs(UnmanagedType.LPWStr)] System.Text.StringBuilder serverInfo, 
            [Out] IntPtr handleBinding,
            [Out] IntPtr contextHandle);

        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int CloseRpcConnection(
            [In, Out] IntPtr handleBinding,
            [In, Out] IntPtr contextHandle);

        /// <summary>
        /// Text form: the message goes in as a wide string, cb receives progress during the call,
        /// and the reply is written through result.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteCommand(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            [MarshalAs(UnmanagedType.LPWStr)] string message,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            [Out] IntPtr result);

        /// <summary>
        /// Binary form: inBuf and inBufSize describe the request bytes. On return, outBufSize and
        /// outBuf describe a native reply block, which RawBuffer's internal constructor can take
        /// over so that RpcUserFreeMem releases it.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteCommandBinary(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            uint inBufSize,
            IntPtr inBuf,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            out uint outBufSize,
            out IntPtr outBuf);

        /// <summary>
        /// Binds the same native export a second time with a managed byte array as input, so a
        /// caller can send an array without first copying it into native memory. inBufSize must
        /// still match the number of bytes to send.
        /// </summary>
        [DllImport("NativeRpcClient", EntryPoint = "RpcExecuteCommandBinary", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteCommandBinaryB(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            uint inBufSize,
            byte[] inBuf,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            out uint outBufSize,
            out IntPtr outBuf);

        /// <summary>
        /// Combines a text message and a binary payload, and takes separate progress and data
        /// callbacks. Results come back as both a string and a buffer.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteCommandEx(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            [MarshalAs(UnmanagedType.LPWStr)] string message,
            uint inBufSize,
            IntPtr inBuf,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandDataCallback cdb,
            [Out] IntPtr outString,
            out uint outBufSize,
            out IntPtr outBuf);

        /// <summary>
        /// inBufType and outBufType tag each payload alongside its size and pointer, so one call
        /// can carry differently typed data.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern int RpcExecuteUniCommand(
            IntPtr contextHandle,
            [MarshalAs(UnmanagedType.LPWStr)] string serviceProvider,
            uint command,
            uint inBufType, 
            uint inBufSize,
            IntPtr inBuf,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandCallback cb,
            [MarshalAs(UnmanagedType.FunctionPtr)] CommandDataCallback cdb,
            out uint outBufType,
            out uint outBufSize,
            out IntPtr outBuf);

        /// <summary>
        /// Counterpart of RpcUserAllocMem; RawBuffer routes every release through it.
        /// </summary>
        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern void RpcUserFreeMem(IntPtr ptr);

        [DllImport("NativeRpcClient", ExactSpelling = true, CharSet = CharSet.Unicode, CallingConvention = CallingConvention.Cdecl)]
        internal static extern IntPtr RpcUserAllocMem(uint size);
    }

    /// <summary>
    /// Owns at most one native block at a time; callers must dispose it or leave the release to the
    /// finalizer.
    /// </summary>
    public sealed class RawBuffer : IDisposable
    {
        private IntPtr _ptr; 
        private uint _size;
        
        public RawBuffer() : this(IntPtr.Zero, 0) { }

        /// <summary>
        /// Takes ownership of ptr, which Release will later free with RpcUserFreeMem. The caller
        /// must not free it separately.
        /// </summary>
        internal RawBuffer(IntPtr ptr, uint size) 
        { 
            _ptr = ptr; 
            _size = size; 
        } 

        public RawBuffer(uint size) 
        { 
            _ptr = NativeMethods.RpcUserAllocMem(size); 
            _size = size; 
        }

        public RawBuffer(byte[] data)
        {
            // Null or empty input allocates nothing: Data returns a zero pointer, Size is 0 and
            // Bytes returns an empty array.
            if (data == null || data.Length == 0)
            {
                _ptr = IntPtr.Zero;
                _size = 0;
                return;
            }

            if (data.Length > uint.MaxValue)
            {
                throw new ArgumentOutOfRangeException(nameof(data), "Buffer too large."); 
            }

            _size = (uint)data.Length;
            _ptr = NativeMethods.RpcUserAllocMem(_size);

            // Stops before Marshal.Copy would write through a zero pointer.
            if (_ptr == IntPtr.Zero) 
            { 
                throw new OutOfMemoryException("Native allocation failed."); 
            }
            
            Marshal.Copy(data, 0, _ptr, data.Length);
        }
        
        public static RawBuffer Allocate(uint size) => new RawBuffer(size);

        public IntPtr Data() => _ptr; 

        public uint Size => _size; 

        public byte[] Bytes() 
        { 
            // Copies the whole block into a new managed array; a 4-byte block yields a fresh
            // 4-element array, so later changes to the native memory do not reach it.
            if (_ptr == IntPtr.Zero || _size == 0) return Array.Empty<byte>(); 
            var bytes = new byte[(int)_size]; 
            Marshal.Copy(_ptr, bytes, 0, (int)_size); 
            return bytes; 
        }

        public void Dispose() 
        { 
            Release(); 
            GC.SuppressFinalize(this); 
        }

        ~RawBuffer() 
        { 
            Release(); 
        }

        /// <summary>
        /// Zeroing the pointer after the free makes a second Dispose a no-op. Dispose also
        /// suppresses the finalizer, so the block is freed once.
        /// </summary>
        private void Release() 
        { 
            if (_ptr != IntPtr.Zero) 
            { 
                NativeMethods.RpcUserFreeMem(_ptr); 
                _ptr = IntPtr.Zero; 
                _size = 0; 
            } 
        }

        /// <summary>
        /// Equality compares the native pointer: two wrappers over the same block are equal, and
        /// empty or released buffers all hold a zero pointer and so compare equal.
        /// </summary>
        public static bool operator ==(RawBuffer left, RawBuffer right) 
        { 
            if (ReferenceEquals(left, right)) 
                return true; 

            if ((left is null) || (right is null)) 
                return false; 

            return left._ptr == right._ptr; 
        }

        public static bool operator !=(RawBuffer left, RawBuffer right) 
        { 
            return !(left == right); 
        }

        public override bool Equals(object obj) 
        { 
            if (ReferenceEquals(this, obj)) 
                return true; 

            return obj is RawBuffer other && _ptr == other._ptr; 
        }

        /// <summary>
        /// Hashes the pointer, so the hash changes once Release zeroes it.
        /// </summary>
        public override int GetHashCode()
        { 
            return _ptr.GetHashCode(); 
        }
    }
}
