namespace Ixvevo.Bridge.Client.Error
{
    /// <summary>
    /// This enumeration provides the possible origins of errors occuring in association with
    /// an RPC call.
    /// </summary>
    public enum ErrorOrigin
    {
        /// <summary>
        /// Unknown is the default value of this enum, and is used for application bits with no
        /// known origin.
        /// </summary>
        Unknown,
        NoError,
        System,
        Service,
        ServiceHost,
        Client
    }
}
