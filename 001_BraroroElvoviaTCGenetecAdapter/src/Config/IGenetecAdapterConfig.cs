/*
 * Exposes read-only adapter settings: Genetec server connection, update intervals, queue names,
 * and snapshot and asset options; GenetecAdapterConfig implements it with settable properties.
 */
using System.Collections.Generic;

namespace Braroro.Elvovia.TC.GenetecAdapter.Config
{
    public interface IGenetecAdapterConfig
    {
        string GenetecServerHostName { get; }
        string GenetecServerUsername { get; }
        string GenetecServerPassword { get; }
        string GenetecServerCertificate { get; }
        int SnapshotCaptureInterval { get; }
        int DiagnosticStatusUpdateInterval { get; }
        int UpdateCamerasInterval { get; }
        /// <summary>
        /// Diagnostic, snapshot and alarm take lists of queue names, while each of the two
        /// asset-management queues is a single name.
        /// </summary>
        List<string> QueueDiagnostic { get; }
        List<string> QueueSnapshot { get; }
        List<string> QueueAlarm { get; }
        string QueueUpdateAssetManagement { get; }
        string QueueResponseAssetManagement { get; }
        int SnapshotWidth { get; }
        bool EnableSnapshotManagement { get; }
        bool EnableAutomaticAssetUpdate { get; }
        bool EnableGeographicalLocationManagement { get; }
        int SnapshotQueryTimeoutInSeconds { get; }
        int SnapshotBackwardOffsetInSeconds { get; }
    }
}
