/*
 * WDS block that also carries payload bytes, a timestamp and child blocks.
 */
#nullable disable
namespace SelveVio
{
  internal interface BlockData : IWdsBlock
  {
    byte[] PayloadData { get; }

    double TimeStamp { get; }

    BlockData[] Children { get; }
  }
}
