/*
 * Read-only view of the current decoding context: DCP and stream idents, byte order, method,
 * outing and lap numbers, and timestamps.
 */
using SelveVio.Receiver;

#nullable disable
namespace SelveVio
{
  internal interface IRawDataSource
  {
    ulong CurrentDCPIdent { get; }

    uint CurrentStreamIdent { get; }

    ByteOrder CurrentByteOrder { get; }

    MethodKind CurrentMethod { get; }

    uint CurrentOuting { get; }

    uint CurrentLap { get; }

    uint LapTriggerTimeStamp { get; }

    uint ChunkTimeStamp { get; }

    uint CurrentUserOuting { get; }

    uint CurrentUserLap { get; }
  }
}
