namespace Braroro.Elvovia.TC.GenetecAdapter.Config
{
    /// <summary>
    /// This is a read-only view of CameraConfig, so code holding only this interface cannot change
    /// the values.
    /// </summary>
    public interface ICameraConfig
    {
        /// <summary>
        /// Gets the manufacturer
        /// </summary>
        string DeviceType
        {
            get;
        }

        /// <summary>
        /// Gets the device camera type id
        /// </summary>
        int DeviceTypeId
        {
            get;
        }

        /// <summary>
        /// Gets the height which the camera has been installed
        /// </summary>
        int? Height
        {
            // Null means the height was not configured, which is different from a height of zero.
            get;
        }

        /// <summary>
        /// Gets the communication timeout
        /// </summary>
        int? CommunicationsTimeout
        {
            get;
        }

        /// <summary>
        /// Gets the camera source ("Genetec" or "VAC")
        /// </summary>
        string CameraSource
        {
            // The type is a free string, so any value other than the two documented ones is not
            // rejected here.
            get;
        }

        /// <summary>
        /// Gets the disabled diagnostic status validation
        /// </summary>
        bool? DisabledDiagnosticStatusValidation
        {
            // Null means not configured, which is distinct from false.
            get;
        }

        /// <summary>
        /// Gets the relative area identifier, under which the camera is installed
        /// </summary>
        int AreaId
        {
            get;
        }

        /// <summary>
        /// Gets a flag indicating if the item is visible in the OMNIA system
        /// </summary>
        bool Visible
        {
            get;
        }

        string SubSystemUid
        {
            get;
        }
    }
}
