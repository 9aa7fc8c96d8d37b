using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// Shared base of the library's event sources. Messages are written as self-describing events,
    /// so an EventListener that enables a derived source receives each one with its level and its
    /// text in the payload field "Message".
    /// </summary>
    public abstract class HsaEventSource : EventSource, IHsaEventSource
    {
        protected HsaEventSource() : base(EventSourceSettings.EtwSelfDescribingEventFormat)
        {
        }

        public void Info(string message) => WriteMessage("Info", EventLevel.Informational, message);

        public void Warn(string message) => WriteMessage("Warn", EventLevel.Warning, message);

        public void Error(string message) => WriteMessage("Error", EventLevel.Error, message);

        private void WriteMessage(string eventName, EventLevel level, string message)
        {
            // Nothing is built unless a listener has enabled this source at the level.
            if (IsEnabled(level, EventKeywords.All))
            {
                Write(eventName, new EventSourceOptions { Level = level }, new { Message = message });
            }
        }
    }
}
