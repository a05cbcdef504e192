/*
 * DCP configuration source kinds: none, plain config, or JSON config.
 */
namespace SelveVio.ExternalTelemetry
{
  internal enum eDcpConfigType
  {
    None,
    DcpConfig,
    JsonDcpConfig,
  }
}
