// Part of the replacement for the maker's Braroro.Elvovia libraries (written from their callers):
// the data models exchanged with the central system.
namespace Braroro.Elvovia.TC.Libs.DataModels
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using Braroro.Elvovia.TC.Libs.DataModels.Geography;
    using Newtonsoft.Json;

    public enum AssetType { Unknown, Cctvcam, VideoUnit, Sensor, Gate, Area }

    public enum AssetCategoryType { Unknown, Field, Logical, System }

    public enum AssetClassificationType { Default, Critical, Secondary }

    public enum RequestType { Create, Update, Delete, Read }

    public enum ResponseStatusType { Ok, Warning, Error }

    /// <summary>Camera diagnostic states (DiagnosticStatus.Status holds the number).</summary>
    public enum WellKnownCameraStatusType { Unknown = 0, Good = 1, Degraded = 2, Fault = 3 }

    /// <summary>Operative-status parameter keys of a camera (File: the snapshot bytes).</summary>
    public enum WellKnownCameraOperativeStatusType { File = 0, QualityCode = 1 }

    public enum WellKnownCameraOperativeStatusTypeQuality { Unknown = 0, Good = 1, Bad = 2 }

    /// <summary>A key/value pair.</summary>
    public class Parameter
    {
        public string Key { get; set; }

        public object Value { get; set; }
    }

    public class AssetParameter : Parameter
    {
    }

    /// <summary>An asset of the central system (e.g. a camera).</summary>
    public class Asset
    {
        public long Id { get; set; }
        public string Uid { get; set; }
        public string ExternalId { get; set; }
        public string SystemUid { get; set; }
        public AssetType Type { get; set; }
        public AssetCategoryType Category { get; set; }
        public AssetClassificationType Classification { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public string DeviceType { get; set; }
        public Geometry Geometry { get; set; }
        public Dictionary<string, HashSet<string>> AssociatedAssets { get; set; }
        public List<string> MeasurementClassifications { get; set; }
        public List<AssetParameter> Parameters { get; set; } = new List<AssetParameter>();
        public DateTime LastUpdate { get; set; }
    }

    /// <summary>A list of items that serializes as an object with Items.</summary>
    [JsonObject]
    public abstract class ItemCollection<T> : IEnumerable<T>
    {
        protected ItemCollection()
        {
        }

        protected ItemCollection(IEnumerable<T> items) => this.Items = items == null ? new List<T>() : new List<T>(items);

        public List<T> Items { get; set; } = new List<T>();

        public IEnumerator<T> GetEnumerator() => (this.Items ?? new List<T>()).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    public class AssetCollection : ItemCollection<Asset>
    {
        public AssetCollection() { }
        public AssetCollection(IEnumerable<Asset> items) : base(items) { }
    }

    public class Alarm
    {
        public string Uid { get; set; }
        public string ExternalId { get; set; }
        public string Code { get; set; }
        public string Description { get; set; }
        public DateTime StartTime { get; set; }
        public DateTime? EndTime { get; set; }
        public string AssociatedAsset { get; set; }
    }

    public class AlarmCollection : ItemCollection<Alarm>
    {
        public AlarmCollection() { }
        public AlarmCollection(IEnumerable<Alarm> items) : base(items) { }
    }

    public class DiagnosticStatus
    {
        public int Status { get; set; }
        public DateTime StatusTime { get; set; }
        public DateTime LastUpdateTime { get; set; }
        public string AssociatedAsset { get; set; }
    }

    public class DiagnosticStatusCollection : ItemCollection<DiagnosticStatus>
    {
        public DiagnosticStatusCollection() { }
        public DiagnosticStatusCollection(IEnumerable<DiagnosticStatus> items) : base(items) { }
    }

    public class OperativeStatus
    {
        public DateTime StatusTime { get; set; }
        public string AssociatedAsset { get; set; }
        public List<Parameter> Parameters { get; set; } = new List<Parameter>();
    }

    public class OperativeStatusCollection : ItemCollection<OperativeStatus>
    {
        public OperativeStatusCollection() { }
        public OperativeStatusCollection(IEnumerable<OperativeStatus> items) : base(items) { }
    }

    /// <summary>A request to the central system; Content is e.g. an AssetCollection.</summary>
    public class Request
    {
        public string Uid { get; set; }
        public RequestType Type { get; set; }
        public object Content { get; set; }
    }

    /// <summary>The answer to a Request (same Uid); Content is e.g. the Asset concerned.</summary>
    public class Response
    {
        public string Uid { get; set; }
        public ResponseStatusType Status { get; set; }
        public string Message { get; set; }
        public object Content { get; set; }
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Geography
{
    using System.Collections.Generic;

    public enum GeometryType { Point, LineString, Polygon }

    public class GeoPoint
    {
        public double Latitude { get; set; }
        public double Longitude { get; set; }
    }

    /// <summary>A shape: one coordinate for a Point, several for a line or polygon.</summary>
    public class Geometry
    {
        public GeometryType Type { get; set; }
        public List<GeoPoint> Coordinates { get; set; } = new List<GeoPoint>();
    }
}

namespace Braroro.Elvovia.TC.Libs.DataModels.Queries
{
    /// <summary>Finds an asset by its id in the source system, that system's Uid and the asset type.</summary>
    public sealed class AssetExternalKey
    {
        public AssetExternalKey(string externalId, string systemUid, AssetType type)
        {
            this.ExternalId = externalId;
            this.SystemUid = systemUid;
            this.Type = type;
        }

        public string ExternalId { get; }
        public string SystemUid { get; }
        public AssetType Type { get; }
    }
}
