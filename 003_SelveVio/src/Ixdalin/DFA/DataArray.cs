/*
 * Stores one channel's samples in typed in-memory arrays and converts single samples to and from
 * raw ulong and double values. Create picks the concrete class from the data type and bit width.
 * The 1-, 2- and 4-bit widths pack several samples into each ulong, and the 8- to 64-bit unsigned
 * widths use a plain array of that element type. Each class exposes its storage as a byte span
 * through DataPtr, which the internal helpers slice by byte offset to move bulk data to or from
 * streams, spans and delegates. The bulk Get/SetRawValues loops either call the per-sample methods
 * or, in the byte-aligned unsigned classes, index the array directly.
 */
using Ixdalin.Types.DCP;
using System.Runtime.InteropServices;

namespace Ixdalin.DFA;
public abstract class DataArray
{
	/// <summary>
	/// Both delegates receive a span already sliced to the requested byte range, and ReadFrom and
	/// WriteTo always pass 0 as the offset.
	/// </summary>
	internal delegate void ReadFunc(Span<byte> data, int offset);
	internal delegate void WriteFunc(ReadOnlySpan<byte> data, int offset);

	public abstract ulong GetRawData(SampleIndexRO index);
	public abstract double GetRawValue(SampleIndexRO index);
	public abstract void SetRawData(SampleIndexRO index, ulong rawData);
	public abstract void SetRawValue(SampleIndexRO index, double rawValue);

	/// <summary>
	/// The combination must be exact: Unsigned and Signed accept 1, 2, 4, 8, 16, 32 or 64 bits, and
	/// Float accepts only 32 or 64. Any other pair, such as Float with 16 bits or Unsigned with 12,
	/// falls out of the switch to the exception.
	/// </summary>
	public static DataArray Create(SampleIndexType samples, DarabDataType type, uint bitCount)
	{
		switch (type)
		{
			case DarabDataType.Unsigned:
				switch (bitCount)
				{
					case 1: return new DataArrayUInt1(samples);
					case 2: return new DataArrayUInt2(samples);
					case 4: return new DataArrayUInt4(samples);
					case 8: return new DataArrayUInt8(samples);
					case 16: return new DataArrayUInt16(samples);
					case 32: return new DataArrayUInt32(samples);
					case 64: return new DataArrayUInt64(samples);
				}
				break;
			case DarabDataType.Signed:
				switch (bitCount)
				{
					case 1: return new DataArrayInt1(samples);
					case 2: return new DataArrayInt2(samples);
					case 4: return new DataArrayInt4(samples);
					case 8: return new DataArrayInt8(samples);
					case 16: return new DataArrayInt16(samples);
					case 32: return new DataArrayInt32(samples);
					case 64: return new DataArrayInt64(samples);
				}
				break;
			case DarabDataType.Float:
				switch (bitCount)
				{
					case 32: return new DataArrayFloat(samples);
					case 64: return new DataArrayDouble(samples);
				}
				break;
		}
		throw new ArgumentOutOfRangeException($"Unsupported DataType: {type} / {bitCount} Bit");
	}

	protected DataArray(SampleIndexType samples)
	{
		Samples = samples;
	}

	public SampleIndexType Samples { get; protected set; }
	public abstract DarabDataType DataType { get; }
	public abstract int BitCount { get; }
	public abstract int ByteLength { get; }

	/// <summary>
	/// Copies the bytes first and then calls ToggleRawDataSign on exactly the range just written,
	/// and only for signed types. The base class leaves the bytes as they are.
	/// </summary>
	internal void SetRawBytes(int dstOffset, ReadOnlySpan<byte> srcData)
	{
		srcData.CopyTo(DataPtr.Slice(dstOffset));

		if (DataType == DarabDataType.Signed)
			ToggleRawDataSign(DataPtr.Slice(dstOffset, srcData.Length));
	}

	protected virtual void ToggleRawDataSign(Span<byte> dataPtr)
	{ }

	internal abstract void Resize(SampleIndexType samples);

	/// <summary>
	/// Reads from the stream's current position (e.g. an inflating stream) until the range is full.
	/// </summary>
	internal void Read(int dstOffset, int dstLength, Stream stream)
	{
		// ReadExactly blocks until the slice is filled and throws EndOfStreamException if the
		// stream ends first, so a short stream never leaves a partly filled range.
		stream.ReadExactly(DataPtr.Slice(dstOffset, dstLength));
	}

	internal void Read(int dstOffset, int dstLength, Stream stream, long streamOffset)
	{
		stream.LockedRead(DataPtr.Slice(dstOffset, dstLength), streamOffset);
	}

	internal void Write(int srcOffset, int srcLength, Stream stream, long streamOffset)
	{
		stream.LockedWrite(DataPtr.Slice(srcOffset, srcLength), streamOffset);
	}

	internal void ReadFrom(long dstOffset, long dstLength, ReadFunc readFunc)
	{
		// The long offset and length are cast to int, so the range must lie within the int-sized
		// buffer.
		readFunc(DataPtr.Slice((int)dstOffset, (int)dstLength), 0);
	}

	internal void CopyFrom(long dstOffset, ReadOnlySpan<byte> srcData)
	{
		srcData.CopyTo(DataPtr.Slice((int)dstOffset));
	}

	internal void WriteTo(long srcOffset, long srcLength, WriteFunc writeFunc)
	{
		writeFunc(DataPtr.Slice((int)srcOffset, (int)srcLength), 0);
	}

	internal void CopyTo(long srcOffset, Span<byte> dstData)
	{
		// Clamps the copy to whichever is shorter: the bytes left after srcOffset or the
		// destination span. For example, a 100-byte buffer with srcOffset 90 and a 32-byte
		// destination copies 10 bytes, so srcOffset must not lie past the end of the buffer.
		var length = Math.Min(DataPtr.Length - (int)srcOffset, dstData.Length);
		DataPtr.Slice((int)srcOffset, length).CopyTo(dstData);
	}

	/// <summary>
	/// Reinterprets the backing array as bytes in machine byte order, so its length is the element
	/// count times the element size.
	/// </summary>
	protected abstract Span<byte> DataPtr { get; }

	public virtual void GetRawValues(Span<double> rawValues, SampleIndexRO sampleBegin)
	{
		// Works on a clone so the caller's start index is not advanced by the loop's increments.
		SampleIndex sample = sampleBegin.Clone();
		for (int i = 0; i < rawValues.Length; i++, sample++)
			rawValues[i] = GetRawValue(sample);
	}

	public virtual void GetRawValues(Span<double> rawValues, Span<Timestamp> timestamps, SampleIndexRO sampleBegin)
	{
		// The timestamps span must be at least as long as rawValues. Each entry takes the Time of
		// the index at which the matching value was read.
		SampleIndex sample = sampleBegin.Clone();
		for (int i = 0; i < rawValues.Length; i++, sample++)
		{
			rawValues[i] = GetRawValue(sample);
			timestamps[i] = sample.Time;
		}
	}

	public virtual void SetRawValues(ReadOnlySpan<double> rawValues, SampleIndexRO sampleBegin)
	{
		SampleIndex sample = sampleBegin.Clone();
		for (int i = 0; i < rawValues.Length; i++, sample++)
			SetRawValue(sample, rawValues[i]);
	}

}

internal abstract partial class DataArrayUIntX
	: DataArray
{
	/// <summary>
	/// Packed storage shared by the 1-, 2- and 4-bit classes. Each ulong holds 64 / bitCount
	/// samples, with lower sample numbers in lower bits.
	/// </summary>
	private int _BitCount;
	protected ulong[] Data;

	/// <summary>
	/// Covers whole ulongs, so it can be longer than ByteLength. For example, 100 2-bit samples
	/// occupy 4 ulongs, which is 32 bytes, while ByteLength is 25.
	/// </summary>
	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayUIntX(SampleIndexType samples, int bitCount)
		: base(samples)
	{
		_BitCount = bitCount;
		var samplesPerArrayIndex = 64 / _BitCount;
		// Rounds up to whole ulongs. With 2 bits there are 32 samples per ulong, so 100 samples
		// need (100 + 31) / 32 = 4 ulongs.
		Data = new ulong[(int)(samples + samplesPerArrayIndex - 1) / samplesPerArrayIndex];
	}

	internal override void Resize(SampleIndexType samples)
	{
		var samplesPerArrayIndex = 64 / _BitCount;
		// Uses the same rounding as the constructor. The array is reallocated only when the ulong
		// count changes, but Samples is always updated.
		int newLength = (int)(samples + samplesPerArrayIndex - 1) / samplesPerArrayIndex;

		if (Data.Length != newLength)
			Array.Resize(ref Data, newLength);

		Samples = samples;
	}

	public override int BitCount => _BitCount;

	public override DarabDataType DataType => DarabDataType.Unsigned;

	/// <summary>
	/// Rounds the bit total up to whole bytes. For example, 100 samples of 2 bits give (200 + 7) /
	/// 8 = 25 bytes.
	/// </summary>
	public override int ByteLength => (Samples.Index * _BitCount + 7) / 8;
}
internal class DataArrayUInt1
	: DataArrayUIntX
{
	private const ulong Mask = 1;

	internal DataArrayUInt1(SampleIndexType samples)
		: base(samples, 1)
	{
	}

	/// <summary>
	/// The ulong index is sample / 64 and the bit position is sample % 64. For example, sample 70
	/// reads bit 6 of Data[1].
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index.Index >> 6] >> (index.Index & 63) & Mask;

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index.Index >> 6] >> (index.Index & 63) & Mask;

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		var i = (int)index >> 6;
		var sampleInIndex = index & 63;
		// Clears the sample's bit and then ORs in only the lowest bit of rawData, so the
		// neighbouring samples in the same ulong stay untouched.
		Data[i] = (Data[i] & ~(Mask << sampleInIndex)) | ((rawData & Mask) << sampleInIndex);
	}

	/// <summary>
	/// The double is cast to ulong and then masked in SetRawData, so 3.0 stores 1 and 2.0 stores 0.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)rawValue);
}

internal class DataArrayUInt2
	: DataArrayUIntX
{
	private const ulong Mask = 3;

	internal DataArrayUInt2(SampleIndexType samples)
		: base(samples, 2)
	{
	}

	/// <summary>
	/// There are 32 samples per ulong, and each sample is shifted by twice its position within its
	/// ulong.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index.Index >> 5] >> ((index & 31) << 1) & Mask;

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index.Index >> 5] >> ((index & 31) << 1) & Mask;

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		var i = (int)index >> 5;
		var sampleInIndex = (index & 31) << 1;
		// For example, sample 37 gives i = 1 and a shift of (37 & 31) << 1 = 10. Bits 10 and 11
		// are cleared and then replaced by rawData & 3.
		Data[i] = (Data[i] & ~(Mask << sampleInIndex)) | ((rawData & Mask) << sampleInIndex);
	}

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)rawValue);
}

internal class DataArrayUInt4
	: DataArrayUIntX
{
	private const ulong Mask = 15;

	internal DataArrayUInt4(SampleIndexType samples)
		: base(samples, 4)
	{
	}

	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index.Index >> 4] >> ((index & 31) << 2) & Mask;

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index.Index >> 4] >> ((index & 31) << 2) & Mask;

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		// There are 16 samples per ulong and 4 bits each. For example, sample 21 gives i = 1 and a
		// shift of 5 << 2 = 20.
		var i = (int)index >> 4;
		var sampleInIndex = (index & 15) << 2;
		Data[i] = (Data[i] & ~(Mask << sampleInIndex)) | ((rawData & Mask) << sampleInIndex);
	}

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)rawValue);
}

internal partial class DataArrayUInt8
	: DataArray
{
	byte[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayUInt8(SampleIndexType samples)
		: base(samples)
	{
		// One byte per sample, so the array length equals the sample count and DataPtr has the
		// same length as ByteLength.
		Data = new byte[samples];
	}

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Unsigned;

	public override int BitCount => 8;

	public override int ByteLength => Samples;

	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index];

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index];

	/// <summary>
	/// The cast keeps only the low 8 bits, so 0x1FF is stored as 0xFF.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData)
		=> Data[index] = (byte)rawData;

	/// <summary>
	/// Casting the double drops the fraction, so 3.7 is stored as 3.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> Data[index] = (byte)rawValue;

	/// <summary>
	/// Overrides the base loop by reading the array directly from the start index, which avoids one
	/// virtual call per sample. The base overload that also fills timestamps is not overridden
	/// here.
	/// </summary>
	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample];
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (byte)values[i];
	}
}

internal partial class DataArrayUInt16
	: DataArray
{
	UInt16[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayUInt16(SampleIndexType samples)
		: base(samples)
	{
		Data = new UInt16[samples];
	}

	internal override void Resize(SampleIndexType samples)
	{
		// Data.Length counts UInt16 elements, and the sample count is compared against it one to
		// one.
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Unsigned;

	public override int BitCount => 16;

	/// <summary>
	/// Two bytes per sample, so ByteLength equals the length of DataPtr.
	/// </summary>
	public override int ByteLength => Samples.Index * 2;

	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index];

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index];

	public override void SetRawData(SampleIndexRO index, ulong rawData)
		=> Data[index] = (UInt16)rawData;

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> Data[index] = (UInt16)rawValue;

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample];
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (UInt16)values[i];
	}
}

internal partial class DataArrayUInt32
	: DataArray
{
	protected UInt32[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayUInt32(SampleIndexType samples)
		: base(samples)
	{
		Data = new UInt32[samples];
	}

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Unsigned;

	public override int BitCount => 32;

	public override int ByteLength => Samples.Index * 4;

	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index];

	public override double GetRawValue(SampleIndexRO index)
		=> Data[index];

	/// <summary>
	/// The cast keeps only the low 32 bits of rawData.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData)
		=> Data[index] = (UInt32)rawData;

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> Data[index] = (UInt32)rawValue;

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample];
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (UInt32)values[i];
	}
}

internal partial class DataArrayUInt64
	: DataArray
{
	UInt64[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayUInt64(SampleIndexType samples)
		: base(samples)
	{
		Data = new UInt64[samples];
	}

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Unsigned;

	public override int BitCount => 64;

	/// <summary>
	/// Eight bytes per sample, so ByteLength equals the length of DataPtr.
	/// </summary>
	public override int ByteLength => Samples.Index * 8;

	public override ulong GetRawData(SampleIndexRO index)
		=> Data[index];

	/// <summary>
	/// Converting to double loses precision above 2^53, so large raw values are rounded in the
	/// result.
	/// </summary>
	public override double GetRawValue(SampleIndexRO index)
		=> Data[index];

	public override void SetRawData(SampleIndexRO index, ulong rawData)
		=> Data[index] = rawData;

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> Data[index] = (UInt64)rawValue;

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample];
	}
	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (UInt64)values[i];
	}
}

/// <summary>
/// Reuses the packed 1-bit storage of the unsigned class and changes only how a stored bit is read
/// and written. A set bit is a one-bit two's-complement value, meaning -1.
/// </summary>
internal class DataArrayInt1
	: DataArrayUIntX
{
	private const ulong Mask = 1;

	internal DataArrayInt1(SampleIndexType samples)
		: base(samples, 1)
	{
	}

	public override DarabDataType DataType => DarabDataType.Signed;

	/// <summary>
	/// Sign-extends the stored bit, so a set bit reads as all ones and a clear bit reads as 0.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index)
		=> (Data[index.Index >> 6] >> (index.Index & 63) & Mask) != 0
			? ulong.MaxValue
			: 0;

	/// <summary>
	/// Returns -1 for a set bit and 0 for a clear one, which is the full range of a one-bit signed
	/// value.
	/// </summary>
	public override double GetRawValue(SampleIndexRO index)
		=> (Data[index.Index >> 6] >> (index.Index & 63) & Mask) != 0
			? -1
			: 0;

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		var i = (int)index >> 6;
		var sampleInIndex = index & 63;
		Data[i] = (Data[i] & ~(Mask << sampleInIndex)) | ((rawData & Mask) << sampleInIndex);
	}

	/// <summary>
	/// Casting through long keeps negative values. For example, -1.0 becomes (long)-1, whose lowest
	/// bit is 1, so a set bit is stored and reads back as -1. A value of 0.0 stores a clear bit.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)(long)rawValue);
}
