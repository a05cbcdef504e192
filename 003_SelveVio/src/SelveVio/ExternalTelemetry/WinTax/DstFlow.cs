/*
 * Flags enum whose only named bit is SLOWRATE_OFF, 0x2000.
 */
using System;

#nullable disable
namespace SelveVio.ExternalTelemetry.WinTax
{
  [Flags]
  internal enum DstFlow
  {
    None = 0,
    SLOWRATE_OFF = 8192, // 0x00002000
  }
}
