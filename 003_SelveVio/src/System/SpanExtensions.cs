/*
 * Provides inlined wrappers over MemoryMarshal, BinaryPrimitives and BitConverter. They view byte
 * spans as structs, cast spans between element types, read integers and floats in a fixed byte
 * order, and get raw float bits. The view and cast methods return references or spans over the
 * same memory, so writes through them change the source buffer. Two helpers enumerate a span or
 * memory one element at a time by slicing off the front.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System {
  internal static class SpanExtensions {
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static void Assign<T>(this Span<byte> dest, T value) where T : struct {
      // Writes T's bytes at the start of dest. A dest shorter than T, or a T containing
      // references, throws.
      dest.AsRef<T>() = value;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TTo AsRef<TTo>(this Span<byte> data) where TTo : struct {
      // The returned ref aliases the span's memory and does not copy it.
      return ref MemoryMarshal.AsRef<TTo>(data);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TTo AsRef<TTo>(this Span<byte> data, int offset) where TTo : struct {
      // With offset 4 on an 8-byte span, an int view covers bytes 4 to 7.
      return ref MemoryMarshal.AsRef<TTo>(data.Slice(offset));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ReadOnlySpan<T> CreateReadOnlySpan<T>(this ref T t) where T : struct {
      // The one-element span points at t itself, so it is valid only while t is.
      return MemoryMarshal.CreateReadOnlySpan(in t, 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ReadOnlySpan<TTo> Cast<TTo>(this ReadOnlySpan<byte> data) where TTo : struct {
      // Trailing bytes that do not fill a whole element are dropped: 10 bytes give 2 ints.
      return MemoryMarshal.Cast<byte, TTo>(data);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Span<TTo> Cast<TTo>(this Span<byte> data) where TTo : struct {
      return MemoryMarshal.Cast<byte, TTo>(data);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ref TTo AsRef<TFrom, TTo>(this Span<TFrom> data) where TFrom : struct where TTo : struct {
      // Takes element 0 of the cast span, so a span too short for one TTo, such as 3 bytes as an
      // int, throws.
      return ref MemoryMarshal.Cast<TFrom, TTo>(data)[0];
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ReadOnlySpan<TTo> Cast<TFrom, TTo>(this ReadOnlySpan<TFrom> data) where TFrom : struct where TTo : struct {
      return MemoryMarshal.Cast<TFrom, TTo>(data);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Span<TTo> Cast<TFrom, TTo>(this Span<TFrom> data) where TFrom : struct where TTo : struct {
      return MemoryMarshal.Cast<TFrom, TTo>(data);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ReadOnlySpan<byte> AsBytes<T>(this ReadOnlySpan<T> span) where T : struct {
      // The length in bytes is the element count times the element size.
      return MemoryMarshal.AsBytes(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Span<byte> AsBytes<T>(this Span<T> span) where T : struct {
      return MemoryMarshal.AsBytes(span);
    }

    /// <summary>
    /// Uses Memory because an iterator cannot hold a Span across yields. It is lazy, and each step
    /// slices off the first element.
    /// </summary>
    public static IEnumerable<R> Select<T, R>(this Memory<T> span, Func<T, R> func) {
      while (span.Length > 0) {
        yield return func(span.Span[0]);
        span = span.Slice(1);
      }
    }

    public static void ForEach<T>(this Span<T> span, Action<T> action) {
      // Elements are passed by value, so changing a struct inside action does not write back to
      // the span.
      for (; span.Length > 0; span = span.Slice(1)) {
        action(span[0]);
      }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ToUInt16LittleEndian(this ReadOnlySpan<byte> span) {
      // Reads from the start of the span, ignores extra bytes, and throws when the span is too
      // short.
      return BinaryPrimitives.ReadUInt16LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ToUInt32LittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadUInt32LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong ToUInt64LittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadUInt64LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static short ToInt16LittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt16LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ToInt32LittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt32LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long ToInt64LittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt64LittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ushort ToUInt16BigEndian(this ReadOnlySpan<byte> span) {
      // Bytes 01 02 read as 0x0102 here, while the little-endian form gives 0x0201.
      return BinaryPrimitives.ReadUInt16BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint ToUInt32BigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadUInt32BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong ToUInt64BigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadUInt64BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static short ToInt16BigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt16BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static int ToInt32BigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt32BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static long ToInt64BigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadInt64BigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToSingleLittleEndian(this ReadOnlySpan<byte> span) {
      // Reads four bytes in little-endian order regardless of the machine's byte order.
      return BinaryPrimitives.ReadSingleLittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToDoubleLittleEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadDoubleLittleEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static float ToSingleBigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadSingleBigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static double ToDoubleBigEndian(this ReadOnlySpan<byte> span) {
      return BinaryPrimitives.ReadDoubleBigEndian(span);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint SingleToUInt32Bits(this float value) {
      // Returns the bit pattern, not a numeric conversion: 1.0f gives 0x3F800000.
      return BitConverter.SingleToUInt32Bits(value);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ulong DoubleToUInt64Bits(this double value) {
      return BitConverter.DoubleToUInt64Bits(value);
    }
  }
}
