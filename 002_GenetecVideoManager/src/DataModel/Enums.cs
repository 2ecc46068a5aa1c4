/*
 * Enumerations for player messages, camera commands and their parameters, bookmark operations,
 * errors and log levels. Two of them carry a converter attribute and travel in JSON by member
 * name. The others keep numeric values that start at zero and follow declaration order.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace GenetecVideoManager.DataModel
{
    /// <summary>
    /// Written and read as the member name, such as "Video", so renaming a member changes the JSON
    /// text the other side must match.
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum PlayerMessageType
    {
        /// <summary>
        /// As the first member, None is zero, the value an unset field holds.
        /// </summary>
        None,
        Video,
        Command,
        PresetList,
        PresetTourList,
        Error,
        Snapshot,
        Bookmark,
        PlaybackVideo,
        PlaybackVideoSeek,
        LockStatus,
        DeleteBookmark,
        UpdateBookmark,
        DownloadStarted,
        Downloading,
        DownloadCancelled,
        DownloadError,
    }
    public enum FrameType
    {
        Jpeg
    }
    public enum CommandParameterType
    {
        HorizontalSpeed,
        VerticalSpeed,
        PresetNumber,
        PresetTourNumber,
        ZoomIn,
        ZoomOut,
        BookmarkName,
        BookmarkStartDateTime,
        BookmarkEndDateTime,
        ProtectionStartDateTime,
        ProtectionEndDateTime
    }
    public enum CommandType
    {
        /// <summary>
        /// None is zero here too, so a default CommandType reads as no command.
        /// </summary>
        None,
        StartPanTilt,
        StopPanTilt,
        StartZoom,
        StopZoom,
        StartFocus,
        StopFocus,
        GoToPreset,
        StartPresetTour,
        StopPresetTour,
        Snapshot,
        Bookmark,
        Playback,
        PlaybackSeek,
        PlaybackStop,
        PlaybackStart,
        PlaybackPause,
        WiperStart,
        WiperStop,
        FocusAuto,
        FocusNear,
        FocusFar,
        IrisAuto,
        IrisClose,
        IrisOpen,
        ManualLock,
        Speed,
        SeekBackOneMin,
        PreviousFrame,
        NextFrame,
        SeekForwardOneMin,
        Download,
        CancelDownload
    }
    /// <summary>
    /// Also serialized by name, such as "Create".
    /// </summary>
    [JsonConverter(typeof(StringEnumConverter))]
    public enum BookmarkOperationEnum
    {
        Create,
        Delete,
        Update
    }
    public enum ErrorType
    {
        CameraNotConfigured,
        ConnectionInterrupted
    }
    public enum LogMinimumLevelType
    {
        Debug,
        Information,
        Warning,
        Error,
        Fatal
    }
}
