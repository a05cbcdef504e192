/*
 * Plain data classes of a DCP, stored field by field under SerializeField numbers. Each indexed
 * type exposes Id for IndexedList.find: channels, compu tables and value tables store it directly,
 * while PID and DCP blocks derive it from PidBlockNr and DcpBlockId. When a configuration is read,
 * each channel's CompuMethodId is matched against the compu tables' Id to fill CompuTab.
 */
using AttributeSerializer;

namespace Ixdalin.Types.DCP
{
  /// <summary>
  /// A channel of the DCP: where its raw value lies in a PID block and how it is converted and shown.
  /// </summary>
  public class sChannelDefinition : IIndexedItem
  {
    /// <summary>
    /// Values combine bitwise; None is the empty set.
    /// </summary>
    [Flags]
    public enum sFlags : uint
    {
      None = 0,
      ConverselyProportional = 1,
      StatusblockChannel = 2,
    }

    /// <summary>
    /// Settable, unlike the block classes' Id, because here Id is itself the stored field.
    /// </summary>
    [SerializeField(1)] public uint Id { get; set; }
    [SerializeField(2)] public string Name = "";
    [SerializeField(3)] public string Unit = "";
    [SerializeField(4)] public string Description = "";
    [SerializeField(5)] public string DataSource = "";
    [SerializeField(6)] public DarabDataType DataType;
    [SerializeField(7)] public uint BitCount;
    [SerializeField(8)] public uint RecordingPidBlockNr;
    [SerializeField(9)] public uint RecordingOffset;
    [SerializeField(10)] public uint RecordingMask;
    [SerializeField(11)] public double Offset;
    /// <summary>
    /// The initializer gives new channels a gain of 1.0 rather than 0.
    /// </summary>
    [SerializeField(12, 1.0)] public double Gain = 1.0;
    [SerializeField(13)] public double ViewMin;
    [SerializeField(14)] public double ViewMax;
    [SerializeField(15)] public sFormat Format;
    [SerializeField(16)] public sFlags Flags;
    /// <summary>
    /// 0 means no compu table: reading the configuration then sets CompuTab to null instead of
    /// searching.
    /// </summary>
    [SerializeField(17)] public uint CompuMethodId;
    [SerializeField(18)] public uint VTabId;
    [SerializeField(19)] public long Samples;
    [SerializeField(20)] public ulong m_Offset;
    [SerializeField(21)] public ulong m_Length;
    [SerializeField(22)] public List<uint> ArraySize = new List<uint>();
    [SerializeField(23)] public uint ArrayElementSize;

    /// <summary>
    /// The compu table CompuMethodId names; linked when the configuration is read.
    /// </summary>
    public sCompuTab CompuTab;

    /// <summary>
    /// Name and data source as "name\source"; the name alone without a data source.
    /// </summary>
    public string UniqueName => string.IsNullOrEmpty(DataSource) ? Name : Name + "\\" + DataSource;
  }

  public class sPIDBlockDefinition : IIndexedItem
  {
    /// <summary>
    /// Read-only and derived, so find matches on PidBlockNr.
    /// </summary>
    public uint Id => PidBlockNr;
    [SerializeField(1)] public uint PidBlockNr;
    [SerializeField(2)] public uint DcpBlockId;
    [SerializeField(3)] public uint PidBlockSize;
    /// <summary>
    /// Timestamp ticks per second.
    /// </summary>
    [SerializeField(4)] public uint TimestampResolution;
    /// <summary>
    /// Samples per block; a highspeed block carries more than one.
    /// </summary>
    [SerializeField(5)] public uint SampleFrequency;
    /// <summary>
    /// Blocks per second of a highspeed block.
    /// </summary>
    [SerializeField(6)] public uint TimestampFrequency;
    [SerializeField(7)] public uint StatusDataOffset;
    [SerializeField(8)] public uint StatusDataSize;

    /// <summary>
    /// E.g. a SampleFrequency of 10 makes a highspeed block; 0 and 1 do not.
    /// </summary>
    public bool IsHighspeedBlock => SampleFrequency > 1;
  }

  public class sDCPBlockDefinition : IIndexedItem
  {
    /// <summary>
    /// Derived like the PID block's Id, so find matches on DcpBlockId.
    /// </summary>
    public uint Id => DcpBlockId;
    [SerializeField(1)] public uint DcpBlockId;
    [SerializeField(2)] public string Description = "";
    [SerializeField(3)] public RasterKind MeasRaster;
    [SerializeField(4)] public uint MeasFactor;
    [SerializeField(5)] public RasterKind ConditionRaster;
    [SerializeField(6)] public uint ConditionFactor;
  }

  public class sCompuTab : IIndexedItem
  {
    [SerializeField(1)] public uint Id { get; set; }
    [SerializeField(2)] public string Name = "";
    [SerializeField(3)] public string Unit = "";
    [SerializeField(4)] public string Description = "";
    [SerializeField(5)] public QuantisationKind QuantisationType;
    [SerializeField(6)] public sFormat Format;
    [SerializeField(7)] public double RangeMin;
    [SerializeField(8)] public double RangeMax;
    [SerializeField(9)] public double ViewMin;
    [SerializeField(10)] public double ViewMax;
    [SerializeField(11)] public List<double> Parameters = new List<double>();

    /// <summary>
    /// Each read calls Quantisation.Get anew with a fresh array copy of Parameters.
    /// </summary>
    public Ixdalin.DFA.Quantisation Quantisation => Ixdalin.DFA.Quantisation.Get(QuantisationType, Parameters.ToArray());
  }

  public class sVTabEntry
  {
    [SerializeField(1)] public double Value;
    [SerializeField(2)] public string Text = "";
  }

  public class sVTab : IIndexedItem
  {
    [SerializeField(1)] public uint Id { get; set; }
    [SerializeField(2)] public string Name = "";
    [SerializeField(3)] public uint Version;
    [SerializeField(4)] public string Default = "";
    [SerializeField(5)] public List<sVTabEntry> ValueTextPair = new List<sVTabEntry>();
  }

  public class sChannelGroup
  {
    [SerializeField(1)] public string Name = "";
    [SerializeField(2)] public List<uint> ChannelIds = new List<uint>();
  }

  public class sToolInfo
  {
    [SerializeField(1)] public string Name = "";
  }
}
