/*
 * Declares the read-only view of a channel: its block and payload position, value and frequency
 * ranges, number system, decimals and signal kind.
 */
using Ixdalin.Types.DCP;

namespace SelveVio
{
  /// <summary>
  /// Public read-only view of a decoded channel.
  /// </summary>
  public interface Channel
  {
    Block Block { get; }
    int Id { get; }
    string Name { get; }
    string DataSource { get; }
    string Unit { get; }
    int PayloadPosition { get; }
    double MinValue { get; }
    double MaxValue { get; }
    double MinFrequency { get; }
    double MaxFrequency { get; }
    string Description { get; }
    DataType DataType { get; }
    NumberSystem NumberSystem { get; }
    int Decimals { get; }
    SignalKind SignalKind { get; }
  }
}
