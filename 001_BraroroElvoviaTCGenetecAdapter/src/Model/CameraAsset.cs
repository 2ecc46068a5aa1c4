using System;

using Braroro.Elvovia.TC.Libs.Abstractions;
using Braroro.Elvovia.TC.Libs.Abstractions.Logging;

namespace Braroro.Elvovia.TC.GenetecAdapter.Model
{
    /// <summary>
    /// Represents a camera asset data structure, containing the necessary information to be used in the OMNIA system
    /// </summary>
    public class CameraAsset
    {
        /// <summary>
        /// IP and Manufacturer are never assigned here, so they stay null unless set later.
        /// </summary>
        public CameraAsset(Genetec.Sdk.Entities.Camera genetecCamera)
        {
            try
            {
                // LogicalId has no value when none is assigned, so Code falls back to the camera
                // name and then equals Description.
                Code = genetecCamera.LogicalId.HasValue ? genetecCamera.LogicalId.Value.ToString() : genetecCamera.Name;
                Description = genetecCamera.Name;
                Guid = genetecCamera.Guid.ToString();
                Uid = UidGenerator.New;
                Ptz = genetecCamera.IsPtz;
                // The null-conditional leaves Latitude and Longitude null for a camera with no
                // geographical location, instead of throwing.
                Latitude = genetecCamera.GeographicalLocation?.Latitude;
                Longitude = genetecCamera.GeographicalLocation?.Longitude;
            }
            catch (Exception ex)
            {
                // The exception is not rethrown, so the asset is still created. Properties read
                // before the failure keep their values and the rest stay null or false. If the
                // failure comes before Guid is set, Guid is still null in this message.
                Logger.Warn($"unable to read all properties for camera {Guid}", ex);
            }
        }

        /// <summary>
        /// Gets the IP which the camera can be accessed
        /// </summary>
        public String IP { get; set; }

        /// <summary>
        /// Gets the camera asset alternative name used for display purposes.
        /// </summary>
        public String Description { get; set; }
        
        /// <summary>
        /// Gets the code (that may be the same as the name used within the Genetec system)
        /// </summary>
        public String Code { get; set; }
        
        /// <summary>
        /// Gets the globally unique identifier of the camera from the Genetec system
        /// </summary>
        public String Guid { get; set; }

        /// <summary>
        /// Gets a flag indicating whether the camera has PTZ control
        /// </summary>
        public Boolean Ptz { get; set; }

        /// <summary>
        /// Gets the globally unique identifier given to the camera in the OMNIA system.
        /// </summary>
        public String Uid { get; set; }

        /// <summary>
        /// Gets the manufacturer of the camera
        /// </summary>
        public String Manufacturer { get; set; }

        /// <summary>
        /// Gets a nullable value containing the latitude where the asset is installed
        /// </summary>
        public double? Latitude { get; set; }

        /// <summary>
        /// Gets a nullable value containing the longitude where the asset is installed
        /// </summary>
        public double? Longitude { get; set; }
    }
}
