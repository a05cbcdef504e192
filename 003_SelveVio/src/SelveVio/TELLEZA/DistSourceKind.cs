/*
 * Distance sources: none, speed, or a lap distance value, numbered 0 to 2.
 */
#nullable disable
namespace SelveVio.TELLEZA
{
  public enum DistSourceKind
  {
    None,
    Speed,
    LapDist,
  }
}
