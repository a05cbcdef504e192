/*
 * Decoder states: idle, DCP missing, password required, DCP loaded, and data.
 */
#nullable disable
namespace SelveVio
{
  public enum DecoderState
  {
    Idle,
    DcpNotAvailable,
    PasswordRequired,
    DcpLoaded,
    Data,
  }
}
