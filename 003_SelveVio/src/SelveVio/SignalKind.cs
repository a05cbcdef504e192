#nullable disable
namespace SelveVio
{
  /// <summary>
  /// Differs from Ixdalin.Types.DCP.SignalKind: int-backed, no Default, and Dotted instead of
  /// Dots.
  /// </summary>
  public enum SignalKind
  {
    Analoge,
    Digital,
    Dotted,
  }
}
