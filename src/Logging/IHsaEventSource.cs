namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// Logger used by the client library. Each call writes one message at the level its name gives.
    /// </summary>
    public interface IHsaEventSource
    {
        void Info(string message);

        void Warn(string message);

        void Error(string message);
    }
}
