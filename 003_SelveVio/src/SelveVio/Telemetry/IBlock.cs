/*
 * Telemetry block that adds an FM40 length and an enumerable list of channels.
 */
using System.Collections.Generic;

#nullable disable
namespace SelveVio.Telemetry
{
  internal interface IBlock : IWdsBlock
  {
    int FM40Length { get; }

    IEnumerable<IChannel> Channels { get; }
  }
}
