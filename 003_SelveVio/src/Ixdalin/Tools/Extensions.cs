using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using Ixdalin.Types.DCP;

namespace Ixdalin.Tools
{
    internal static class Extensions
    {
        /// <summary>
        /// Bytes needed for a bit count, e.g. 12 bits give 2.
        /// </summary>
        public static uint ToByteSize(this uint bitCount) => (bitCount + 7) / 8;

        /// <summary>
        /// The next standard storage size (8, 16, 32 or 64 bits), e.g. 12 bits give 16.
        /// </summary>
        public static uint ToBitSize(this uint bitCount) => bitCount <= 8 ? 8u : bitCount <= 16 ? 16u : bitCount <= 32 ? 32u : 64u;

        /// <summary>
        /// The struct's memory layout as bytes.
        /// </summary>
        public static byte[] GetBytes<T>(this T value) where T : struct => MemoryMarshal.AsBytes(MemoryMarshal.CreateReadOnlySpan(ref value, 1)).ToArray();

        /// <summary>
        /// The highest address of the unicast address's IPv4 subnet, e.g. 127.0.0.1/8 gives 127.255.255.255.
        /// </summary>
        public static IPAddress GetBroadcastAddress(this UnicastIPAddressInformation info)
        {
            var addr = info.Address.GetAddressBytes();
            var mask = info.IPv4Mask.GetAddressBytes();
            for (int i = 0; i < addr.Length; i++) addr[i] |= (byte)~mask[i];
            return new IPAddress(addr);
        }

        public static (DarabDataType Type, uint Bits) ToDarabType(this Type type) => Type.GetTypeCode(type) switch
        {
            TypeCode.Boolean or TypeCode.Byte => (DarabDataType.Unsigned, 8),
            TypeCode.SByte => (DarabDataType.Signed, 8),
            TypeCode.UInt16 => (DarabDataType.Unsigned, 16),
            TypeCode.Int16 => (DarabDataType.Signed, 16),
            TypeCode.UInt32 => (DarabDataType.Unsigned, 32),
            TypeCode.Int32 => (DarabDataType.Signed, 32),
            TypeCode.UInt64 => (DarabDataType.Unsigned, 64),
            TypeCode.Int64 => (DarabDataType.Signed, 64),
            TypeCode.Single => (DarabDataType.Float, 32),
            TypeCode.Double => (DarabDataType.Float, 64),
            _ => throw new NotSupportedException($"Data type {type.Name} not supported"),
        };

        public static uint GetByteSize(this Type type) => type.ToDarabType().Bits.ToByteSize();
    }
}
