using Ixdalin.Types.DCP;
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sFormat
  {
    public byte Base;
    public byte Len;
    public byte Dec;
    /// <summary>
    /// Style uses the sbyte-backed SignalKind, so it takes one byte.
    /// </summary>
    public SignalKind Style;
  }
}
