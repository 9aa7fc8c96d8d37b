/*
 * Holds a shared constant: the JSON property name "result".
 */
namespace Ixvevo.Bridge.Client
{
    public class RpcClientConstants
    {
        public const string ResultJsonName = "result";
    }
}
