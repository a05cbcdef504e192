/*
 * Ushort car kinds, where the values 2 and 3 are left unassigned.
 */
#nullable disable
namespace SelveVio
{
  public enum CarType : ushort
  {
    Unknown = 0,
    Telemetrie = 1,
    TelemetrieV2 = 4,
    TelemetrieV3 = 5,
    TelemetrieWinTax = 6,
  }
}
