namespace Ixdalin.Types.DLS
{
  /// <summary>
  /// Block header of the uncompressed methods: block id and number of records.
  /// </summary>
  internal class sBlockHeader : IBlockHeader
  {
    public int Method { get; private set; }
    public int BlockId { get; private set; }
    public int BlockCount { get; private set; }
    public int CompressedLen => 0;

    public void Set(int method, Span<byte> ptr)
    {
      Method = method;
      BlockId = ptr[0];
      BlockCount = ptr[1];
    }

    public int GetSize() => 2;

    public int GetSectionSize(int blockSize) => GetSize() + BlockCount * blockSize;
  }

  /// <summary>
  /// Block header of the RLE method (layout DDA.RawFiles.sBlockHeaderV5); a compressed length of 0
  /// means the records follow uncompressed.
  /// </summary>
  internal class sBlockHeaderV5 : IBlockHeader
  {
    private Ixdalin.DDA.RawFiles.sBlockHeaderV5 Header;

    public int Method { get; private set; }
    public int BlockId => Header.blockId;
    public int BlockCount => Header.blockCount;
    public int CompressedLen => Header.compressed_len;

    public void Set(int method, Span<byte> ptr)
    {
      Method = method;
      Header = System.Runtime.InteropServices.MemoryMarshal.Read<Ixdalin.DDA.RawFiles.sBlockHeaderV5>(ptr);
    }

    public int GetSize() => 4;

    public int GetSectionSize(int blockSize) => GetSize() + (CompressedLen != 0 ? CompressedLen : BlockCount * blockSize);
  }
}
