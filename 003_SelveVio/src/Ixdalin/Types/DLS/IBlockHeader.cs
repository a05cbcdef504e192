/*
 * Contract for a block header that Set loads from bytes, then queried for sizes, id, count and
 * length.
 */
using System;

#nullable disable
namespace Ixdalin.Types.DLS
{
  internal interface IBlockHeader
  {
    void Set(int method, Span<byte> ptr);

    int GetSize();

    int GetSectionSize(int blockSize);

    int Method { get; }

    int BlockId { get; }

    int BlockCount { get; }

    int CompressedLen { get; }
  }
}
