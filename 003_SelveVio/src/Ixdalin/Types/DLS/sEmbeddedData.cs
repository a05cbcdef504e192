using Ixdalin.Types.MSB;
using System.Runtime.InteropServices;

namespace Ixdalin.Types.DLS
{
  /// <summary>
  /// Header of an embedded block (blockId 255): its type (1 DCP info, 2 state data, 3 logger info,
  /// 4 lap trigger, 5 end of lap) and the size of the payload that follows.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sEmbeddedData
  {
    public byte blockId;
    public byte blockType;
    public uint16 blockSize;
    public static readonly int StructSize = Marshal.SizeOf<sEmbeddedData>();
  }
}
