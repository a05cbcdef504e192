using AttributeSerializer;

namespace Ixdalin.Types.DCP
{
  /// <summary>
  /// The DCP (data configuration) of a stream or data file: blocks, channels, compu and value tables.
  /// Read and written through the AttributeSerializer.
  /// </summary>
  public class DcpConfigTemplate<TChannel, TPidBlock, TDcpBlock>
    where TChannel : sChannelDefinition
    where TPidBlock : sPIDBlockDefinition
    where TDcpBlock : sDCPBlockDefinition
  {
    [SerializeField(1)] public sToolInfo ToolInfo = new sToolInfo();
    [SerializeField(2)] public string CardInfo = "";
    [SerializeField(3)] public IndexedList<TDcpBlock> DCPBlockDefinitions = new IndexedList<TDcpBlock>(1);
    [SerializeField(4)] public IndexedList<TPidBlock> PIDBlockDefinitions = new IndexedList<TPidBlock>(0);
    [SerializeField(5)] public IndexedList<sCompuTab> CompuTabs = new IndexedList<sCompuTab>(1);
    [SerializeField(6)] public IndexedList<sVTab> VTabs = new IndexedList<sVTab>(1);
    [SerializeField(7)] public IndexedList<TChannel> Channels = new IndexedList<TChannel>(1);
    [SerializeField(8)] public List<sChannelGroup> ChannelGroups = new List<sChannelGroup>();

    /// <summary>
    /// Reads an attribute stream as the Writer wrote it.
    /// </summary>
    public void Deserialize(Stream stream)
    {
      using (var reader = new Reader(stream))
        reader.Deserialize(this);
      foreach (var channel in Channels)
        channel.CompuTab = channel.CompuMethodId == 0 ? null : CompuTabs.find(channel.CompuMethodId);
    }

    /// <summary>
    /// Password block of the configuration (all zero: none).
    /// </summary>
    [SerializeField(9, true)] public SignatureStruct Signature;

    /// <summary>
    /// Reads a serialized configuration; a DCP info block as the logger embeds it is zlib-compressed.
    /// </summary>
    public void Deserialize(byte[] data)
    {
      using (var stream = data.Length > 1 && data[0] == 0x78 && data[1] == 0x9C ? Ixdalin.DFA.Helpers.Compression.OpenZipStream(data) : new MemoryStream(data, false))
        Deserialize(stream);
    }

    /// <summary>
    /// The password block of a serialized configuration.
    /// </summary>
    public static void GetSignature(byte[] data, out SignatureStruct signature)
    {
      var config = new DcpConfig();
      config.Deserialize(data);
      signature = config.Signature;
    }
  }

  public class DcpConfig : DcpConfigTemplate<sChannelDefinition, sPIDBlockDefinition, sDCPBlockDefinition>
  {
  }
}
