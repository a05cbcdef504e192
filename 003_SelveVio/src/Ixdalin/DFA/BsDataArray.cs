/*
 * Stores one channel's samples in memory, with one class per sample format: signed integers of 2,
 * 4, 8, 16, 32 and 64 bits, and 32- and 64-bit floats. The 2- and 4-bit classes pack several
 * samples into each word as two's-complement fields and sign-extend them on read. The 8- to 64-bit
 * classes keep typed arrays in offset binary (top bit inverted) and undo that on every get and
 * set. Raw data is the integer or bit pattern widened to ulong, and raw value is the number as a
 * double. DataPtr exposes the backing array as bytes.
 */
using Ixdalin.DFA.Quantisations;
using Ixdalin.Types.DCP;
using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace Ixdalin.DFA;

/// <summary>
/// Packs 32 two-bit samples into each Data element. index &gt;&gt; 5 picks the element and (index
/// &amp; 31) * 2 the bit offset, so sample 33 sits in element 1 at bits 2 and 3. Fields are two's
/// complement with range -2 to 1.
/// </summary>
internal class DataArrayInt2 : DataArrayUIntX
{
	/// <summary>
	/// Top bit of a 2-bit field; when it is set the field is negative and gets sign-extended on
	/// read.
	/// </summary>
	private const ulong SignBit = 0b10;
	private const ulong Mask = 0b11;

	internal DataArrayInt2(SampleIndexType samples) : base(samples, 2) { }

	public override DarabDataType DataType => DarabDataType.Signed;

	public override ulong GetRawData(SampleIndexRO index)
	{
		// Sign extension: a field of 0b10 ORs in every bit above the mask, giving
		// 0xFFFF_FFFF_FFFF_FFFE (-2 as long), while 0b01 stays 1.
		var raw = (Data[(int)index >> 5] >> ((int)index & 0b11111) * 2) & Mask;
		return (raw & SignBit) == 0
			? raw
			: raw | (ulong.MaxValue & ~Mask);
	}

	public override double GetRawValue(SampleIndexRO index)
	{
		// Same extraction as GetRawData; the negative branch goes through long so 0b11 becomes
		// -1.0 rather than a huge unsigned number.
		var raw = (Data[(int)index >> 5] >> ((int)index & 0b11111) * 2) & Mask;
		return (raw & SignBit) == 0
			? (double)raw						// positive number
			: (long)(raw | (ulong.MaxValue & ~Mask));	// negative number
	}

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		// Clears only this sample's two bits and ORs in the low two bits of rawData, leaving the
		// other 31 samples in the word untouched; higher bits are dropped, so 5 (0b101) is stored
		// as 1.
		int i = (int)index >> 5, o = ((int)index & 0b11111) * 2;
		Data[i] = (Data[i] & ~(Mask << o)) | ((rawData & Mask) << o);
	}

	/// <summary>
	/// Truncates toward zero and goes through long so negatives keep their two's-complement bits:
	/// -1.7 becomes -1, stored as 0b11.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)(long)rawValue);
}

/// <summary>
/// Same scheme as DataArrayInt2 with 4-bit fields: 16 samples per Data element, found by index
/// &gt;&gt; 4 at bit offset (index &amp; 15) * 4, with range -8 to 7.
/// </summary>
internal class DataArrayInt4 : DataArrayUIntX
{
	private const ulong SignBit = 0b1000;
	private const ulong Mask = 0b1111;

	internal DataArrayInt4(SampleIndexType samples) : base(samples, 4) { }

	public override DarabDataType DataType => DarabDataType.Signed;

	public override ulong GetRawData(SampleIndexRO index)
	{
		// A field of 0b1000 sign-extends to -8; 0b0111 reads as 7.
		var raw = (Data[(int)index >> 4] >> ((int)index & 0b1111) * 4) & Mask;
		return (raw & SignBit) == 0
			? raw
			: raw | (ulong.MaxValue & ~Mask);
	}

	public override double GetRawValue(SampleIndexRO index)
	{
		var raw = (Data[(int)index >> 4] >> ((int)index & 0b1111) * 4) & Mask;
		return (raw & SignBit) == 0
			? (double)raw						// positive number
			: (long)(raw | (ulong.MaxValue & ~Mask));	// negative number
	}

	public override void SetRawData(SampleIndexRO index, ulong rawData)
	{
		int i = (int)index >> 4, o = ((int)index & 0b1111) * 4;
		// Replaces just this nibble with the low four bits of rawData, so -3 (...FFFD) is stored
		// as 0b1101 and reads back as -3.
		Data[i] = (Data[i] & ~(Mask << o)) | ((rawData & Mask) << o);
	}

	public override void SetRawValue(SampleIndexRO index, double rawValue)
		=> SetRawData(index, (ulong)(long)rawValue);
}

#pragma warning disable CS8766 // nullability mismatch is good
/// <summary>
/// One sbyte per sample in offset binary: the stored byte is the true value with its top bit
/// flipped, so true 5 is stored as 0x85 and true -1 as 0x7F. Every accessor adds or subtracts
/// sbyte.MinValue to cross between the two forms.
/// </summary>
internal class DataArrayInt8 : DataArray
{
	sbyte[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	/// <summary>
	/// A fresh array is all zeros, which reads back as -128 for every sample until it is set.
	/// </summary>
	internal DataArrayInt8(SampleIndexType samples) : base(samples) => Data = new sbyte[samples];

	/// <summary>
	/// Array.Resize keeps the first samples up to the smaller length; added ones are zero bytes and
	/// read as sbyte.MinValue. Samples changes only when the length actually differs.
	/// </summary>
	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Signed;

	public override int BitCount => 8;

	public override int ByteLength => Samples.Index;

	/// <summary>
	/// Raw data is the sign-extended true value: stored 0 maps to 0xFFFF...FF80 after the unchecked
	/// widening.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index) => unchecked((ulong)(sbyte)(Data[index] - sbyte.MinValue));

	/// <summary>
	/// Stored 0x85 (-123) plus 128 gives 5, which fits sbyte unchanged; stored 0x7F gives 255,
	/// which the cast wraps to -1.
	/// </summary>
	public override double GetRawValue(SampleIndexRO index) => (sbyte)(Data[index] - sbyte.MinValue);

	/// <summary>
	/// Only the low byte of rawData counts: it is taken as sbyte and its top bit flipped by adding
	/// 128 with wrap-around.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = (sbyte)((sbyte)rawData - sbyte.MinValue);

	/// <summary>
	/// Flips the top bit of every byte in place. Applying it twice restores the buffer, so it
	/// converts either way between offset binary and plain two's complement.
	/// </summary>
	protected override void ToggleRawDataSign(Span<byte> dataPtr)
	{
		var samples = MemoryMarshal.Cast<byte, sbyte>(dataPtr);

		for (int i = 0; i < samples.Length; i++)
			samples[i] -= sbyte.MinValue;
	}

	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = (sbyte)((sbyte)rawValue - sbyte.MinValue);

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		// Fills values.Length samples starting at _sampleBegin; the whole range must lie inside
		// Data, or the array access throws.
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = (sbyte)(Data[sample] - sbyte.MinValue);
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (sbyte)((sbyte)values[i] - sbyte.MinValue);
	}
}

/// <summary>
/// 16-bit offset-binary store: the true value is the stored one plus 32768, wrapped to short.
/// Stored 0 reads as -32768, and stored -1 (0xFFFF) reads as 32767.
/// </summary>
internal class DataArrayInt16 : DataArray
{
	short[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayInt16(SampleIndexType samples) : base(samples) => Data = new short[samples];

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Signed;

	public override int BitCount => 16;

	/// <summary>
	/// Two bytes per sample, matching the byte view given by DataPtr.
	/// </summary>
	public override int ByteLength => Samples.Index * 2;

	/// <summary>
	/// The wrapped short is sign-extended when widened, so true -2 comes back as
	/// 0xFFFF_FFFF_FFFF_FFFE.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index) => unchecked((ulong)(short)(Data[index] - short.MinValue));

	public override double GetRawValue(SampleIndexRO index) => (short)(Data[index] - short.MinValue);

	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = (short)((short)rawData - short.MinValue);

	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = (short)((short)rawValue - short.MinValue);

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = (short)(Data[sample] - short.MinValue);
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (short)((short)values[i] - short.MinValue);
	}

	/// <summary>
	/// Adding 32768 to each 16-bit sample flips its top bit; like the 8-bit version, this is its
	/// own inverse.
	/// </summary>
	protected override void ToggleRawDataSign(Span<byte> dataPtr)
	{
		var samples = MemoryMarshal.Cast<byte, short>(dataPtr);

		for (int i = 0; i < samples.Length; i++)
			samples[i] -= short.MinValue;
	}
}

/// <summary>
/// 32-bit offset-binary store. Subtracting int.MinValue wraps in int arithmetic, so stored
/// int.MaxValue reads as -1 and stored 0 reads as int.MinValue.
/// </summary>
internal class DataArrayInt32 : DataArray
{
	int[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayInt32(SampleIndexType samples) : base(samples) => Data = new int[samples];

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	protected override void ToggleRawDataSign(Span<byte> dataPtr)
	{
		var samples = MemoryMarshal.Cast<byte, int>(dataPtr);

		for (int i = 0; i < samples.Length; i++)
			samples[i] -= int.MinValue;
	}

	public override DarabDataType DataType => DarabDataType.Signed;

	public override int BitCount => 32;

	public override int ByteLength => Samples.Index * 4;

	/// <summary>
	/// The subtraction wraps inside unchecked, and the int result is then sign-extended to ulong.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index) => unchecked((ulong)(Data[index] - int.MinValue));

	public override double GetRawValue(SampleIndexRO index) => Data[index] - int.MinValue;

	/// <summary>
	/// Only the low 32 bits of rawData are used; flipping the top bit turns true -1 into stored
	/// int.MaxValue.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = (int)rawData - int.MinValue;

	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = (int)rawValue - int.MinValue;

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample] - int.MinValue;
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (int)values[i] - int.MinValue;
	}
}

/// <summary>
/// 64-bit offset-binary store: stored 0 reads as long.MinValue, and stored long.MaxValue reads as
/// -1.
/// </summary>
internal class DataArrayInt64 : DataArray
{
	long[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayInt64(SampleIndexType samples) : base(samples) => Data = new long[samples];

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Signed;

	public override int BitCount => 64;

	public override int ByteLength => Samples.Index * 8;

	public override ulong GetRawData(SampleIndexRO index) => unchecked((ulong)(Data[index] - long.MinValue));

	/// <summary>
	/// A double cannot hold every long exactly, so values beyond 2^53 in magnitude lose their low
	/// bits here.
	/// </summary>
	public override double GetRawValue(SampleIndexRO index) => Data[index] - long.MinValue;

	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = (long)rawData - long.MinValue;

	/// <summary>
	/// (long) truncates rawValue toward zero before the top bit is flipped.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = (long)rawValue - long.MinValue;

	public override void GetRawValues(Span<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			values[i] = Data[sample] - long.MinValue;
	}

	public override void SetRawValues(ReadOnlySpan<double> values, SampleIndexRO _sampleBegin)
	{
		var sample = _sampleBegin.Index;
		for (int i = 0; i < values.Length; i++, sample++)
			Data[sample] = (long)values[i] - long.MinValue;
	}

	protected override void ToggleRawDataSign(Span<byte> dataPtr)
	{
		var samples = MemoryMarshal.Cast<byte, long>(dataPtr);

		for (int i = 0; i < samples.Length; i++)
			samples[i] -= long.MinValue;
	}
}

/// <summary>
/// 32-bit float store kept as Float cells, so the same four bytes can be read either as the float
/// value or as its raw bits.
/// </summary>
internal class DataArrayFloat : DataArray
{
#pragma warning disable CS0649
	/// <summary>
	/// Value and Data share offset 0, so each Float is both the float and its IEEE 754 bit pattern,
	/// with no conversion between them.
	/// </summary>
	[StructLayout(LayoutKind.Explicit), DebuggerDisplay("{Value}")]
	protected struct Float
	{
		[FieldOffset(0)]
		public float Value;

		[FieldOffset(0)]
		public UInt32 Data;

		public static implicit operator float(in Float f) => f.Value;
		public static implicit operator UInt32(in Float f) => f.Data;

		public static implicit operator Float(float value) => new() { Value = value };
		public static implicit operator Float(UInt32 value) => new() { Data = value };

		public static Float NotCalculated = 2143289345u;		// = 0x7FC00001 = NaN

		/// <summary>
		/// Compares bits, not floats: NaN never equals itself as a float, and NaNs with other bit
		/// patterns still count as calculated.
		/// </summary>
		public bool IsCalculated => Data != NotCalculated.Data;
	}
#pragma warning restore CS0649

	/// <summary>
	/// Protected, so derived classes can read and write the Float cells, including the
	/// NotCalculated marker.
	/// </summary>
	protected Float[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayFloat(SampleIndexType samples) : base(samples) => Data = new Float[samples];

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Float;

	public override int BitCount => 32;

	public override int ByteLength => Samples.Index * 4;

	/// <summary>
	/// Only the UInt32 conversion widens implicitly to ulong, so raw data is the float's bit
	/// pattern; for example, 1.0f gives 0x3F800000.
	/// </summary>
	public override ulong GetRawData(SampleIndexRO index) => Data[index];

	/// <summary>
	/// Here the float conversion applies, so the numeric value is returned, not the bits.
	/// </summary>
	public override double GetRawValue(SampleIndexRO index) => Data[index];

	/// <summary>
	/// The low 32 bits of rawData become the float's bits.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = (uint)rawData;

	/// <summary>
	/// Rounds to single precision; doubles beyond the float range become infinity.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = (float)rawValue;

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
			Data[sample] = (float)values[i];
	}
}

#pragma warning restore CS8766

/// <summary>
/// Full-precision double store whose raw data is the IEEE 754 bit pattern from BitConverter, so 1.0
/// reads as 0x3FF0000000000000.
/// </summary>
internal class DataArrayDouble : DataArray
{
	double[] Data;

	protected override Span<byte> DataPtr => MemoryMarshal.AsBytes(Data.AsSpan());

	internal DataArrayDouble(SampleIndexType samples) : base(samples) => Data = new double[samples];

	internal override void Resize(SampleIndexType samples)
	{
		if (Data.Length != samples)
		{
			Array.Resize(ref Data, (int)samples);
			Samples = samples;
		}
	}

	public override DarabDataType DataType => DarabDataType.Float;

	public override int BitCount => 64;

	public override int ByteLength => Samples.Index * 8;

	public override ulong GetRawData(SampleIndexRO index) => unchecked((ulong)BitConverter.DoubleToInt64Bits(Data[index]));

	public override double GetRawValue(SampleIndexRO index) => Data[index];

	/// <summary>
	/// Reinterprets all 64 bits, so any pattern, NaN payloads included, round-trips through
	/// GetRawData.
	/// </summary>
	public override void SetRawData(SampleIndexRO index, ulong rawData) => Data[index] = BitConverter.Int64BitsToDouble((long)rawData);

	/// <summary>
	/// The value is stored at full double precision.
	/// </summary>
	public override void SetRawValue(SampleIndexRO index, double rawValue) => Data[index] = rawValue;
}
