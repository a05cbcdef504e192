#nullable disable
namespace SelveVio.DirectLink
{
  /// <summary>
  /// Distinct from SelveVio.CarType; int-backed with implicit values.
  /// </summary>
  public enum CarType
  {
    LTE65,
    TELLEZA,
  }
}
