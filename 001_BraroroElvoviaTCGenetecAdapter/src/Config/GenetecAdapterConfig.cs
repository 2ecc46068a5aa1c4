using System.Collections.Generic;

using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.GenetecAdapter.Config
{
    /// <summary>
    /// The setters are public, but consumers read these values through IGenetecAdapterConfig, which
    /// exposes getters only.
    /// </summary>
    [ConfigSection("GenetecAdapterConfig")]
    public class GenetecAdapterConfig : IGenetecAdapterConfig
    {
        public string GenetecServerHostName
        {
            get;
            set;
        }

        public string GenetecServerUsername
        {
            get;
            set;
        }

        /// <summary>
        /// Together with the host name, username and certificate, this value is used for server
        /// login.
        /// </summary>
        public string GenetecServerPassword
        {
            get;
            set;
        }

        public string GenetecServerCertificate
        {
            get;
            set;
        }
        
        /// <summary>
        /// No unit is stated for this or DiagnosticStatusUpdateInterval. UpdateCamerasInterval is
        /// documented in milliseconds while the snapshot query settings are in seconds, so units
        /// differ across this class.
        /// </summary>
        public int SnapshotCaptureInterval
        {
            get;
            set;
        }

        public int DiagnosticStatusUpdateInterval
        {
            get;
            set;
        }
        
        /// <summary>
        /// Gets the interval (in milliseconds) in which the camera list are updated and sent to the omnia system
        /// </summary>
        public int UpdateCamerasInterval
        {
            get;
            set;
        }

        /// <summary>
        /// Diagnostic, snapshot and alarm settings each hold a list of queue names. Asset
        /// management uses a single queue for updates and another for responses.
        /// </summary>
        public List<string> QueueDiagnostic { get; set; }
        public List<string> QueueSnapshot { get; set; }
        public List<string> QueueAlarm { get; set; }
        public string QueueUpdateAssetManagement { get; set; }
        public string QueueResponseAssetManagement { get; set; }

        /// <summary>
        /// Gets the maximum width of returned images. The images are resized preserving the ratio, if the image width
        /// is bigger than the value configured the image slave will be created with the configured size.
        /// </summary>
        public int SnapshotWidth { get; set; }

        /// <summary>
        /// Gets a flag indicating if the Genetec adapter will send snapshot images to the OMNIA system
        /// </summary>
        public bool EnableSnapshotManagement { get; set; }

        /// <summary>
        /// Gets a flag indicating if the Genetec adapter will automatically update the static asset data between OMNIA and Genetec system
        /// </summary>
        public bool EnableAutomaticAssetUpdate { get; set; }

        /// <summary>
        /// Gets a flag indicating if the Genetec adapter will update the geographical location of the camera
        /// </summary>
        public bool EnableGeographicalLocationManagement { get; set; }

        /// <summary>
        /// Gets the time in seconds to wait for a response from the Genetec system when querying for snapshot images
        /// </summary>
        public int SnapshotQueryTimeoutInSeconds { get; set; }

        /// <summary>
        /// Gets the time in seconds of how many seconds back from the current time the snapshot will be querying for
        /// snapshot in the Genetec system
        /// </summary>
        public int SnapshotBackwardOffsetInSeconds { get; set; }
    }
}
