/*
 * Exposes one field of a status block as a read-only lap property. The constructor derives the
 * array element count, power-of-two bit width and mask shift from the channel definition. Data
 * copies the field's bytes out of the status block held by DLSStatusBlockProperty at the recording
 * offset, and returns null until a status block exists. GetValue decodes a single scalar with
 * masking, sign extension and linear scaling.
 */
using System;
using Ixdalin.Types.DCP;
using wDataType = SelveVio.DataType;

namespace SelveVio.DLS
{
	#region DLSDynamicProperty
	class DLSDynamicProperty : Property
	{
		#region Fields
		sChannelDefinition Info;
		private DLSStatusBlockProperty StatusBlockProperty;
		/// <summary>
		/// Product of all array dimensions, stored as 0 for a scalar. Dimensions 4 and 3 give 12,
		/// while a single element or no dimensions give 0.
		/// </summary>
		private uint ArrayElements;
		int BitSize;
		int BitShift;
		#endregion Fields

		#region Constructors
		internal DLSDynamicProperty(DLSStatusBlockProperty statusBlockProperty, sChannelDefinition info)
		{
			StatusBlockProperty = statusBlockProperty;
			Info = info;
			ArrayElements = 1;
			for (int i = 0; i < Info.ArraySize.Count; i++)
			{
				ArrayElements *= Info.ArraySize[i];
			}
			if (ArrayElements == 1)
				ArrayElements = 0;

			// Same rounding as DLSChannel: 12 bits give 16.
			BitSize = 1;
			while (BitSize < Info.BitCount)
				BitSize <<= 1;
			BitShift = 0;
			if (Info.RecordingMask != 0)
			{
				while ((Info.RecordingMask & (1ul << BitShift)) == 0)
					BitShift++;
			}

			// Remove recording mask if equal to the bit count of the data type
			if ((Info.BitCount >= 8) && (BitShift == 0) && (Info.RecordingMask == (uint)(ulong.MaxValue >> (64 - (int)Info.BitCount))))
				Info.RecordingMask = 0;
		} // DLSDynamicProperty
		#endregion Constructors

		#region Properties
		/// <inheritdoc/>
		public string Name { get { return Info.Name; } }
		/// <inheritdoc/>
		public PropertyType PropertyType { get { return PropertyType.Lap; } }
		/// <inheritdoc/>
		public DataType DataType
		{
			get
			{
				// The Array flag is set only when there is more than one element.
				DataType dataType = (ArrayElements > 1) ? DataType.Array : 0;
				switch (Info.DataType)
				{
					case DarabDataType.Unsigned:
						return (DataType)((uint)(dataType | wDataType.UInt) | Info.BitCount);

					case DarabDataType.Signed:
						return (DataType)((uint)(dataType | wDataType.Int) | Info.BitCount);

					case DarabDataType.Float:
						return (DataType)((uint)(dataType | wDataType.Float) | Info.BitCount);

					case DarabDataType.Ascii:
						// Strings report the first dimension as their length in place of a bit
						// count.
						return (DataType)((uint)wDataType.String | Info.ArraySize[0]);

					default:
						return wDataType.None;
				}
			}
		} // DataType

		/// <inheritdoc/>
		public byte[] Data
		{
			get
			{
				if (StatusBlockProperty.StatusBlock is null)
					return null;
				// A scalar copies one element and an array copies element size times element
				// count, so 4-byte elements in 12 slots copy 48 bytes.
				byte[] messageData = new byte[ArrayElements == 0 ? Info.ArrayElementSize : Info.ArrayElementSize * ArrayElements];
				Array.Copy(StatusBlockProperty.StatusBlock, Info.RecordingOffset, messageData, 0, messageData.Length);
				return messageData;
			}
		} // Data
		#endregion Properties

		/// <inheritdoc/>
		public bool HasChildren { get { return false; } }
		/// <inheritdoc/>
		public Property[] Children { get { return null; } }
		/// <inheritdoc/>
		public Property GetProperty(string name)
		{
			return null;
		}

		/// <inheritdoc/>
		public string Unit { get { return Info.Unit; } }

		#region Functions
		private double GetValue(ReadOnlySpan<byte> data)
		{
			double value;
			ulong rawValue;
			// Reads the raw bits by BitSize; any other width throws.
			switch (BitSize)
			{
				case 1:
				case 2:
				case 4:
				case 8:
					rawValue = data[0];
					break;

				case 16:
					rawValue = data.ToUInt16BigEndian();
					break;

				case 32:
					rawValue = data.ToUInt32BigEndian();
					break;

				case 64:
					rawValue = data.ToUInt64BigEndian();
					break;

				default:
					throw new NotSupportedException();
			}

			if (Info.RecordingMask > 0)
				rawValue = (uint)rawValue & Info.RecordingMask;
			if (BitShift > 0)
				rawValue >>= BitShift;

			switch (Info.DataType)
			{
				case DarabDataType.Float:
					switch (Info.BitCount)
					{
						case 32:
							// Float fields reinterpret the raw bits through a byte round trip
							// rather than converting the integer value.
							value = BitConverter.ToSingle(BitConverter.GetBytes((uint)rawValue), 0);
							break;
						case 64:
							value = BitConverter.ToDouble(BitConverter.GetBytes(rawValue), 0);
							break;
						default:
							throw new NotSupportedException();
					}
					break;

				case DarabDataType.Unsigned:
					value = rawValue;
					break;

				case DarabDataType.Signed:
					// Sign extension uses BitCount: for 12 bits, bit 11 set fills all higher bits,
					// so raw 0xFFF becomes -1.
					ulong msb = 1ul << ((int)Info.BitCount - 1);
					if ((rawValue & msb) != 0)
						rawValue |= ~(msb - 1);
					value = (long)rawValue;
					break;

				default:
					throw new NotSupportedException();
			}

			// Computation methods are not handled and throw.
			if (Info.CompuMethodId != 0)
				throw new NotSupportedException();

			// Apply input scaling
			if ((Info.Flags & sChannelDefinition.sFlags.ConverselyProportional) == 0)
				value = Info.Offset + value * Info.Gain;
			else
				value = Info.Offset + Info.Gain / value;

			return value;
		} // GetValue
		#endregion Functions
	}
	#endregion DLSDynamicProperty
}
