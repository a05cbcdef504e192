/*
 * Signed-byte signal styles, where Default is -1, stored as 0xFF.
 */
#nullable disable
namespace Ixdalin.Types.DCP
{
  public enum SignalKind : sbyte
  {
    Default = -1, // 0xFF
    Analoge = 0,
    Digital = 1,
    Dots = 2,
    Binary = 3,
  }
}
