/*
 * Number bases whose values equal their radix, with Unknown as 0.
 */
#nullable disable
namespace SelveVio
{
  public enum NumberSystem
  {
    Unknown = 0,
    Binary = 2,
    Decimal = 10, // 0x0000000A
    Hexadecimal = 16, // 0x00000010
  }
}
