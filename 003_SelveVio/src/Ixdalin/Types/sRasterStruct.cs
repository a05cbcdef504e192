/*
 * Converts a raster kind into its sample period in 100 ns ticks, the tick unit of TimeSpan. For
 * example, R5us gives 50 because 5 µs is 5000 ns, which is 50 × 100 ns.
 */
using Ixdalin.Types.DCP;

namespace Ixdalin.Types
{
  /// <summary>
  /// Holds only the static conversion. A result of 0 marks a raster with no fixed period, so a
  /// caller that divides by it needs its own check.
  /// </summary>
  internal struct sRasterStruct
  {
    /// <summary>
    /// Period of a raster in 100 ns units; event rasters (sync, lap, background) and undefined give 0.
    /// </summary>
    internal static long RasterToTimeResolution(RasterKind raster) => raster switch
    {
      RasterKind.R1ms => 10000,
      RasterKind.R2ms => 20000,
      RasterKind.R5ms => 50000,
      RasterKind.R10ms => 100000,
      RasterKind.R20ms => 200000,
      RasterKind.R50ms => 500000,
      RasterKind.R100ms => 1000000,
      RasterKind.R200ms => 2000000,
      RasterKind.R500ms => 5000000,
      RasterKind.R1s => 10000000,
      RasterKind.R1us => 10,
      RasterKind.R2us => 20,
      RasterKind.R5us => 50,
      RasterKind.R10us => 100,
      RasterKind.R20us => 200,
      RasterKind.R50us => 500,
      RasterKind.R100us => 1000,
      RasterKind.R200us => 2000,
      RasterKind.R500us => 5000,
      _ => 0,
    };
  }
}
