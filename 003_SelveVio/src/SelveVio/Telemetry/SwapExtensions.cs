/*
 * Reverses the byte order of 16- and 32-bit integers, signed and unsigned, and swaps two variables
 * by reference. The signed versions reuse the unsigned bit patterns.
 */
namespace SelveVio.Telemetry;

using System.Runtime.CompilerServices;

internal static class SwapExtensions
{
    public static void Swap<T>(ref T left, ref T right)
    {
        T temp = left;
        left = right;
        right = temp;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort Swap(this ushort value)
    {
        // The shift is done in int and the cast drops the high bits: 0x1234 becomes 0x3412.
        return (ushort)((value << 8) | (value >> 8));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Swap(this uint value)
    {
        // Moves each byte to the mirrored position: 0x11223344 becomes 0x44332211.
        return (value << 24) | ((value & 0xff00) << 8) | ((value & 0xff0000) >> 8) | (value >> 24);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static short Swap(this short value)
    {
        // The value is cast to ushort first, so the right shift brings in zeros instead of the
        // sign bit.
        return (short)((((ushort)value << 8) | ((ushort)value >> 8)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int Swap(this int value)
    {
        return (int)Swap((uint)value);
    }
}
