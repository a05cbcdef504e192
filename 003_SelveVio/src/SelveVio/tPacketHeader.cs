/*
 * Four-byte packing pads after Cmd and after Version, giving the 12 bytes held in StructSize.
 */
using System.Runtime.InteropServices;

#nullable disable
namespace SelveVio
{
  [StructLayout(LayoutKind.Sequential, Pack = 4)]
  internal struct tPacketHeader
  {
    public const int StructSize = 12;
    public WDSCommand Cmd;
    public uint Size;
    public ushort Version;
  }
}
