/*
 * Byte-sized sample raster kinds, numbered from 0 in listed order, with Continuous at 24.
 */
#nullable disable
namespace Ixdalin.Types.DCP
{
  public enum RasterKind : byte
  {
    Undefined,
    R1ms,
    R2ms,
    R5ms,
    R10ms,
    R20ms,
    R50ms,
    R100ms,
    R200ms,
    R500ms,
    R1s,
    RSYNC,
    RLAP,
    RLAP_SB,
    RBG,
    /// <summary>
    /// Microsecond rasters begin at 15, after the special rasters.
    /// </summary>
    R1us,
    R2us,
    R5us,
    R10us,
    R20us,
    R50us,
    R100us,
    R200us,
    R500us,
    Continuous,
  }
}
