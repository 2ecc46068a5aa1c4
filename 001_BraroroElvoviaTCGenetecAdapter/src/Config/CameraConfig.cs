/*
 * Holds per-camera settings under the "CameraConfig" section name and exposes them read-only
 * through ICameraConfig, while public setters let the values be filled in.
 */
using Braroro.Elvovia.TC.Libs.Abstractions.Config;

namespace Braroro.Elvovia.TC.GenetecAdapter.Config
{
    [ConfigSection("CameraConfig")]
    public class CameraConfig : ICameraConfig
    {
        public string DeviceType
        {
            get;
            set;
        }

        public int DeviceTypeId
        {
            get;
            set;
        }

        /// <summary>
        /// Height, CommunicationsTimeout and DisabledDiagnosticStatusValidation are nullable, so an
        /// unset value stays null rather than zero or false.
        /// </summary>
        public int? Height
        {
            get;
            set;
        }

        public int? CommunicationsTimeout
        {
            get;
            set;
        }

        public string CameraSource
        {
            get;
            set;
        }

        public bool? DisabledDiagnosticStatusValidation
        {
            get;
            set;
        }

        public int AreaId
        {
            get;
            set;
        }

        public bool Visible
        {
            get;
            set;
        }

        public string SubSystemUid { get; set; }
    }
}
