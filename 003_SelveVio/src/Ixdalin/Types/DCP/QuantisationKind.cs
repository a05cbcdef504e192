/*
 * Byte-sized quantisation kinds, numbered 0 to 8 in listed order, starting with None.
 */
#nullable disable
namespace Ixdalin.Types.DCP
{
  public enum QuantisationKind : byte
  {
    None,
    Linear,
    ReciprocallyProportional,
    Polynom,
    Exponential,
    Logarithm,
    GaussTable,
    InterpolatedTable,
    Rational,
  }
}
