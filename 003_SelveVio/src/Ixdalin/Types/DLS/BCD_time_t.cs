/*
 * Packed six-byte record of private year, month, day, hour, minute and second bytes.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DLS
{
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct BCD_time_t
  {
    private byte year;
    private byte month;
    private byte day;
    private byte hour;
    private byte minute;
    private byte second;
  }
}
