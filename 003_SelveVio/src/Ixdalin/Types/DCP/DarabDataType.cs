/*
 * Byte type codes: numeric kinds count up from 0, and the date, ASCII and void kinds sit at 252 to
 * 255.
 */
#nullable disable
namespace Ixdalin.Types.DCP
{
  public enum DarabDataType : byte
  {
    Unsigned = 0,
    Signed = 1,
    Float = 2,
    SignedRaw = 3,
    Intel_Word = 4,
    Date = 252, // 0xFC
    DarabDate = 253, // 0xFD
    Ascii = 254, // 0xFE
    Void = 255, // 0xFF
  }
}
