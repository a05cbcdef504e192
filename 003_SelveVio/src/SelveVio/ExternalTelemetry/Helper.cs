/*
 * Parses raster strings and computes the next free ID for an indexed list.
 */
using System;
using System.IO;
using System.Linq;
using Ixdalin.Types.DCP;

namespace SelveVio.ExternalTelemetry;

internal static class Helper
{
    /// <summary>
    /// Spaces are removed and the text is split at "x". "10x50Hz" gives factor 10 and the kind
    /// parsed from the last part, while a single part keeps factor 1. Empty input gives continuous
    /// with factor 1.
    /// </summary>
    internal static (uint Factor, RasterKind Kind) ToRaster(string? raster)
    {
        if (raster.IsEmpty())
            return (1, RasterKind.Continuous);

        string[] split = raster!.Replace(" ", "").Split("x");
        RasterKind kind = RasterKind.Undefined;
        uint factor = 1;
        if (split.Length == 2 && !uint.TryParse(split[0], out factor))
            throw new InvalidDataException($"Invalid raster factor '{raster}'");
        if (split.Length > 0 && !Enum.TryParse(split.Last(), out kind))
            throw new InvalidDataException($"Invalid raster '{raster}'");
        return (factor, kind);
    }

    /// <summary>
    /// Base plus Count is the ID after the last item.
    /// </summary>
    internal static uint NextId<T>(this IndexedList<T> list) where T : IIndexedItem => (uint)(list.Base + list.Count);

}
