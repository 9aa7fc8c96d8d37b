/*
 * Declares the library's event sources, one per service area. Each is a sealed HsaEventSource with
 * a single static Log instance under a fixed provider name, so listeners enable an area by that
 * name.
 */
using System.Diagnostics.Tracing;

namespace Ixvevo.Bridge.Logging
{
    /// <summary>
    /// One event source per service area; RpcClientImpl picks one by endpoint name.
    /// </summary>
    [EventSource(Name = "Ixvevo-Bridge-SystemInformation")]
    public sealed class SystemInformationEventSource : HsaEventSource
    {
        /// <summary>
        /// Tests and the example pass this Log to listeners and helpers. Events from every caller
        /// therefore arrive under the one provider name.
        /// </summary>
        public static readonly SystemInformationEventSource Log = new SystemInformationEventSource();
    }

    [EventSource(Name = "Ixvevo-Bridge-ApplicationHelper")]
    public sealed class ApplicationHelperEventSource : HsaEventSource
    {
        public static readonly ApplicationHelperEventSource Log = new ApplicationHelperEventSource();
    }

    [EventSource(Name = "Ixvevo-Bridge-Network")]
    public sealed class NetworkEventSource : HsaEventSource
    {
        public static readonly NetworkEventSource Log = new NetworkEventSource();
    }

    [EventSource(Name = "Ixvevo-Bridge-Omen")]
    public sealed class OmenEventSource : HsaEventSource
    {
        public static readonly OmenEventSource Log = new OmenEventSource();
    }

    [EventSource(Name = "Ixvevo-Bridge-Diagnostics")]
    public sealed class DiagnosticsEventSource : HsaEventSource
    {
        public static readonly DiagnosticsEventSource Log = new DiagnosticsEventSource();
    }

    [EventSource(Name = "Ixvevo-Bridge-PerfAdvisor")]
    public sealed class PerfAdvisorEventSource : HsaEventSource
    {
        public static readonly PerfAdvisorEventSource Log = new PerfAdvisorEventSource();
    }
}
