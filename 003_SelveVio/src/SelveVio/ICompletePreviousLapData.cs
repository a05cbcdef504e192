/*
 * Receives the previous and current tLapData together in one call.
 */
#nullable disable
namespace SelveVio
{
  internal interface ICompletePreviousLapData
  {
    void SetLapData(tLapData previous, tLapData current);
  }
}
