/*
 * Declares the delegate types that carry RPC reply bytes or progress text, and result structs that
 * pair an integer Status with the reply payload.
 */
namespace Ixvevo.Bridge.Client
{
    public delegate void RpcDataCallback(byte[] data);

    public delegate void RpcProgressCallback(string data);

    public struct RpcClientBinaryArrayResult
    {
        /// <summary>
        /// Status uses the ErrorParser layout, where 0 (HpHsaSuccess) means success.
        /// </summary>
        public int Status;
        public byte[] Data;
    }

    public struct RpcClientBinaryResult
    {
        public int Status;
        public RawBuffer Buf;
    }

    public struct RpcClientExResult
    {
        public int Status;
        public string Message;
        public RawBuffer Buf;
    }

    public struct RpcClientResult
    {
        public int Status;
        public string Message;
    }

    public struct RpcClientUniResult
    {
        public int Status;
        public uint OutBufType;
        public RawBuffer Buf;
    }
}
