/*
 * Describes one channel inside a DLSBlock and converts its raw bytes to scaled values. The
 * constructor derives the stored width, mask shift and a raw-value extractor from the channel
 * definition once. GetValue slices block data at the channel's offset and runs the extractor,
 * which masks, shifts and sign-extends integers through ProcessDataType. It then applies linear
 * scaling when no computation method is set. The highspeed overload reads the n-th consecutive
 * sample, and DLSBlock uses ByteSize to size itself.
 */
using System;
using Ixdalin.Types.DCP;
using wDataType = SelveVio.DataType;

namespace SelveVio.DLS
{
	#region DLSChannel
	/// <summary>
	/// Represents a DLS data channel
	/// </summary>
	public class DLSChannel : Channel
	{
		#region Fields
		private DLSBlock _Block;
		private int _BlockIndex;
		internal sChannelDefinition Info;
		private int Index;
		private uint BitSize;
		/// <summary>
		/// Bytes read per value, taken from BitSize rounded up to whole bytes; DLSBlock also uses
		/// it to grow its block size.
		/// </summary>
		internal uint ByteSize;
		private int BitShift;
		private delegate double ExtractRawValueDelegate(ReadOnlySpan<byte> data);
		/// <summary>
		/// Chosen once in the constructor and never null afterwards.
		/// </summary>
		private ExtractRawValueDelegate ExtractRawValue;
		#endregion Fields

		#region Properties
		/// <inheritdoc/>
		public Block Block { get { return _Block; } }
		/// <inheritdoc/>
		public int Id { get { return _BlockIndex; } }
		/// <inheritdoc/>
		public string Name { get { return Info.Name; } }
		/// <inheritdoc/>
		public string DataSource { get { return Info.DataSource; } }
		/// <inheritdoc/>
		public string Unit { get { return Info.Unit; } }
		/// <inheritdoc/>
		public int PayloadPosition { get { return (int)Info.RecordingOffset; } }
		/// <inheritdoc/>
		public double MinValue { get { return Info.ViewMin; } }
		/// <inheritdoc/>
		public double MaxValue { get { return Info.ViewMax; } }
		/// <inheritdoc/>
		public double MinFrequency { get { return _Block.MinFrequency; } }
		/// <inheritdoc/>
		public double MaxFrequency { get { return _Block.MaxFrequency; } }
		/// <inheritdoc/>
		public string Description { get; internal set; }
		/// <inheritdoc/>
		public DataType DataType
		{
			get
			{
				switch (Info.DataType)
				{
					case DarabDataType.Signed:
						// The type flag is combined with the bit count in the low bits, so Signed
						// with 16 bits gives Int | 16.
						return (DataType)((uint)wDataType.Int | Info.BitCount);

					case DarabDataType.Unsigned:
						return (DataType)((uint)wDataType.UInt | Info.BitCount);

					case DarabDataType.Float:
						return (DataType)((uint)wDataType.Float | Info.BitCount);

					default:
						return wDataType.None;
				}
			}
		} // DataType

		/// <inheritdoc/>
		public NumberSystem NumberSystem
		{
			get
			{
				return (NumberSystem)Info.Format.Base;
			}
		} // NumberSystem

		/// <inheritdoc/>
		public int Decimals
		{
			get
			{
				return Info.Format.Dec;
			}
		} // Decimals

		/// <inheritdoc/>
		public SignalKind SignalKind
		{
			get
			{
				return (SignalKind)Info.Format.Style;
			}
		} // SignalKind
		#endregion Properties

		#region Constructors
		internal DLSChannel(DLSBlock block, int index, int blockIndex, DcpConfig dcpConfig, sChannelDefinition channelInfo)
		{
			_Block = block;
			_BlockIndex = blockIndex;
			Info = channelInfo;
			Index = index;
			BitSize = 1;
			// BitSize becomes the next power of two at or above BitCount, at least 1. Example: 12
			// bits give 16 and ByteSize 2; 3 bits give 4 and ByteSize 1.
			while (BitSize < Info.BitCount)
				BitSize <<= 1;
			ByteSize = (BitSize + 7) / 8;
			BitShift = 0;
			if (Info.RecordingMask != 0)
			{
				// BitShift is the position of the lowest set mask bit, so mask 0x0F0 gives 4; an
				// empty mask skips the loop and leaves 0.
				while ((Info.RecordingMask & (1ul << BitShift)) == 0)
					BitShift++;
			}

			// Remove recording mask if equal to the bit count of the data type
			if ((Info.BitCount >= 8) && (BitShift == 0) && (Info.RecordingMask == (1ul << (int)Info.BitCount) - 1))
				Info.RecordingMask = 0;

			// Combinations without a matching extractor, such as 64-bit integers, other float
			// widths or other data types, fall through to the extractor that returns 0.
			switch (Info.DataType)
			{
				case DarabDataType.Signed:
					switch (BitSize)
					{
						case 1:
						case 2:
						case 4:
						case 8:
							ExtractRawValue = ExtractRawValue_Int8;
							break;

						case 16:
							ExtractRawValue = ExtractRawValue_Int16;
							break;

						case 32:
							ExtractRawValue = ExtractRawValue_Int32;
							break;
					}
					break;

				case DarabDataType.Unsigned:
					switch (BitSize)
					{
						case 1:
						case 2:
						case 4:
						case 8:
							ExtractRawValue = ExtractRawValue_UInt8;
							break;

						case 16:
							ExtractRawValue = ExtractRawValue_UInt16;
							break;

						case 32:
							ExtractRawValue = ExtractRawValue_UInt32;
							break;
					}
					break;

				case DarabDataType.Float:
					switch (BitSize)
					{
						case 32:
							// Float extractors bypass ProcessDataType, so masks and shifts have no
							// effect on float channels.
							ExtractRawValue = (data) => data.ToSingleBigEndian();
							break;
						case 64:
							ExtractRawValue = (data) => data.ToDoubleBigEndian();
							break;
					}
					break;
			}

			if (ExtractRawValue is null)
				ExtractRawValue = (_) => { return 0; };
		} // DLSChannel
		#endregion Constructors

		#region Functions
		#region ProcessDataType
		/// <summary>
		/// Applies the mask and shift, then sign-extends signed values narrower than 8 bits using
		/// BitSize. Example: BitSize 4 and value 0xE set bit 3, so all higher bits are filled and
		/// the Int8 extractor casts the result to -2.
		/// </summary>
		private uint ProcessDataType(uint value)
		{
			if ((Info.RecordingMask != 0))
				value = (value & Info.RecordingMask) >> BitShift;
			if ((BitSize < 8) && (Info.DataType == DarabDataType.Signed))
			{
				uint msb = 1u << ((int)BitSize - 1);
				if ((value & msb) != 0)
					value |= ~(msb - 1);
			}
			return value;
		} // ProcessDataType
		#endregion ProcessDataType

		/// <summary>
		/// Interprets the received block data and returns the channel value
		/// </summary>
		/// <param name="data">Block data</param>
		/// <returns>Channel value</returns>
		internal double GetValue(ReadOnlySpan<byte> data)
		{
			// Example: raw 100, Gain 0.5 and Offset 10 give 60, or 210 when ConverselyProportional
			// is set. A non-zero CompuMethodId returns the raw value unscaled.
			double value = ExtractRawValue(data.Slice((int)Info.RecordingOffset));
			if (Info.CompuMethodId == 0)
			{
				// Now apply linear conversion parameters
				if ((Info.Flags & sChannelDefinition.sFlags.ConverselyProportional) == 0)
					value = Info.Offset + value * Info.Gain;
				else
					value = Info.Offset + value / Info.Gain;
			}
			return value;
		} // GetValue

		/// <summary>
		/// Interprets highspeed block data of a single sample and returns the channel value
		/// </summary>
		/// <param name="data">Block data</param>
		/// <param name="highspeedIndex">HighspeedIndex</param>
		/// <returns>Channel value</returns>
		internal double GetValue(ReadOnlySpan<byte> data, int highspeedIndex)
		{
			// Samples of a highspeed channel lie back to back, so offset 4, ByteSize 2 and index 3
			// read from byte 10.
			double value = ExtractRawValue(data.Slice((int)(Info.RecordingOffset + (ByteSize * highspeedIndex))));
			if (Info.CompuMethodId == 0)
			{
				// Now apply linear conversion parameters
				if ((Info.Flags & sChannelDefinition.sFlags.ConverselyProportional) == 0)
					value = Info.Offset + value * Info.Gain;
				else
					value = Info.Offset + value / Info.Gain;
			}
			return value;
		} // GetValue

		/// <summary>
		/// The sbyte cast keeps the low 8 bits of the possibly sign-extended value.
		/// </summary>
		private double ExtractRawValue_Int8(ReadOnlySpan<byte> data) => (sbyte)ProcessDataType(data[0]);
		/// <summary>
		/// The ushort then short casts reinterpret the low 16 bits as signed, so 0xFFFE gives -2.
		/// </summary>
		private double ExtractRawValue_Int16(ReadOnlySpan<byte> data) => (short)(ushort)ProcessDataType(data.ToUInt16BigEndian());
		private double ExtractRawValue_Int32(ReadOnlySpan<byte> data) => (int)ProcessDataType(data.ToUInt32BigEndian());
		private double ExtractRawValue_UInt8(ReadOnlySpan<byte> data) => (byte)ProcessDataType(data[0]);
		private double ExtractRawValue_UInt16(ReadOnlySpan<byte> data) => (ushort)ProcessDataType(data.ToUInt16BigEndian());
		private double ExtractRawValue_UInt32(ReadOnlySpan<byte> data) => ProcessDataType(data.ToUInt32BigEndian());
	} // DLSChannel
	#endregion Functions
	#endregion DLSChannel
}
