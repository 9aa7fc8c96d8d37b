/*
 * Declares internal delegates for native callbacks: raw data with its byte size, or wide-character
 * text.
 */
using System.Runtime.InteropServices;

namespace Ixvevo.Bridge.Client
{
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    internal delegate void CommandDataCallback(System.IntPtr data, uint size);

    internal delegate void CommandCallback([MarshalAs(UnmanagedType.LPWStr)] string data);
}
