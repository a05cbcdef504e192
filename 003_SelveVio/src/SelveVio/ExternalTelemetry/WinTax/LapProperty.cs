/*
 * String keys for lap properties: the TYPE_ constants name value categories, the others name
 * single properties, and the beacon constants are fragments, not whole keys.
 */
#nullable disable
namespace SelveVio.ExternalTelemetry.WinTax
{
  internal static class LapProperty
  {
    public const string TYPE_TEXT = "Text";
    public const string TYPE_CONSTANT = "Constant";
    public const string TYPE_RECORD = "Record";
    public const string TYPE_VALUE = "Value";
    public const string TYPE_METEO = "Meteo";
    public const string TYPE_FLOAT = "Float";
    public const string TYPE_TIME = "Time";
    public const string Abs = "Abs";
    public const string Run = "Run";
    public const string Lap = "Lap";
    public const string FuelLevel = "FuelLevel";
    public const string FuelConsumption = "FuelConsumption";
    public const string CronoTime = "CronoTime";
    public const string LapDistance = "LapDistance";
    public const string TrackRun = "TrackRun";
    public const string TrackLap = "TrackLap";
    public const string LapMarkerIndex = "LapMarkerIndex";
    public const string LapMarker = "LapMarker";
    public const string LapStartTime = "LapStartTime";
    /// <summary>
    /// The key text is AcquireTime, although the constant is named AcquireDate.
    /// </summary>
    public const string AcquireDate = "AcquireTime";
    /// <summary>
    /// The seconds and nanoseconds parts of the start time use the short keys StartTimeS and
    /// StartTimeNs.
    /// </summary>
    public const string LapStartTime_s = "StartTimeS";
    public const string LapStartTime_ns = "StartTimeNs";
    public const string StartTimeTZone = "StartTimeTZone";
    public const string TableName = "TableName";
    public const string TableIndex = "TableIndex";
    public const string TableComment = "TableComment";
    public const string OpenType = "OpenType";
    public const string CloseType = "CloseType";
    public const string DeviceAlias = "DeviceAlias";
    public const string SerialNumber = "SerialNumber";
    public const string LoggerName = "LoggerName";
    public const string SoftwareRelease = "SoftwareRelease";
    public const string FlagStatusRaw = "FlagStatusRaw";
    /// <summary>
    /// Unlike FlagStatusRaw, this key contains a space: Flag Status.
    /// </summary>
    public const string FlagsStatus = "Flag Status";
    public const string IsTrackLap = "IsTrackLap";
    public const string NumChannels = "NumChannels";
    public const string NumMaxChannels = "NumMaxChannels";
    /// <summary>
    /// The key text is DistanceChannelName.
    /// </summary>
    public const string DistanceChannel = "DistanceChannelName";
    /// <summary>
    /// Beacon_ is a leading fragment, while the three suffixes begin with an underscore.
    /// </summary>
    public const string BeaconPrefix = "Beacon_";
    public const string BeaconMinSuffix = "_Min";
    public const string BeaconMaxSuffix = "_Max";
    public const string BeaconFinishSuffix = "_Finish";
    public const string DeferredSecondFilled = "DeferredSecondFilled";
    /// <summary>
    /// The key texts spell out Retransmitted, while the constant names abbreviate it.
    /// </summary>
    public const string RetransLiveSecondFilled = "RetransmittedLiveSecondFilled";
    public const string RetransDfrdSecondFilled = "RetransmittedDfrdSecondFilled";
    /// <summary>
    /// Both producer keys contain a space.
    /// </summary>
    public const string Producer_ID = "Producer ID";
    public const string Producer_Model = "Producer Model";
    /// <summary>
    /// The key text is EnableSequenceBuffer, with its word order reversed from the constant name.
    /// </summary>
    public const string SequenceBufferEnable = "EnableSequenceBuffer";
    public const string SequenceBufferTime = "SequenceBufferTime";
  }
}
