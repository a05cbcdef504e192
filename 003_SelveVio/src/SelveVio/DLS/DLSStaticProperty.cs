/*
 * Describes one field of a status block loaded from XML and reads its raw bytes out of the shared
 * block held by a DLSStatusBlockProperty. XML attributes set the address, array dimensions, bit
 * mask and scaling, and their setters derive the hidden block index, offset, element count and
 * shift. Assigning StatusBlockProperty pushes the same block owner down through every child field,
 * so a whole tree reads from one buffer. Data resolves the byte position through StatusBlockOffset
 * and copies the field's bytes, while GetValue turns such bytes into a scaled number.
 */
using Ixdalin.Types.MSB;
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace SelveVio.DLS
{
	[ComVisible(false), XmlType("StaticField")]
	public class DLSStaticProperty : Property
	{
		private DLSStatusBlockProperty _StatusBlockProperty = null;
		private List<DLSStaticProperty> _Children = null;
		/// <summary>
		/// Stays empty until DimensionsXml gets a product above zero; ArrayElementCount then stays
		/// 0 for scalars, which Data treats as one element.
		/// </summary>
		private int[] Dimensions = new int[0];
		private int ArrayElementCount;
		/// <summary>
		/// -1 means the Address had no block part, so BlockOffset is used on its own as the byte
		/// position.
		/// </summary>
		private int BlockIndex;
		private int BlockOffset;
		/// <summary>
		/// Derived by the BitMask setter; GetValue shifts right by it after masking.
		/// </summary>
		private int BitShift;
		private uint _BitMask = 0;
		private double _QuantisationOffset;
		/// <summary>
		/// Gain starts at 1 so an unscaled field returns its raw value.
		/// </summary>
		private double _QuantisationGain = 1.0;

		internal DLSStatusBlockProperty StatusBlockProperty
		{
			get { return _StatusBlockProperty; }
			set
			{
				_StatusBlockProperty = value;
				if (_Children != null)
				{
					// Each child's setter repeats this loop, so grandchildren get the same block
					// owner too.
					foreach (DLSStaticProperty SubField in _Children)
					{
						SubField.StatusBlockProperty = value;
					}
				}
			}
		}

		[XmlAttribute]
		public string Name { get; set; }

		[XmlAttribute("DataType")]
		public DataType _DataType { get; set; }

		private int StringToInt(string text)
		{
			int value;
			// Only a lowercase "0x" prefix switches to hex; a failed parse leaves value at 0, so
			// bad text becomes index or offset 0.
			if (text.StartsWith("0x"))
				int.TryParse(text.Substring(2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value);
			else
				int.TryParse(text, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture, out value);
			return value;
		}

		private byte BCDToInt(byte value)
		{
			// Packed BCD: 0x42 becomes 4*10+2 = 42.
			return (byte)(((value & 0xF0) >> 4) * 10 + (value & 0x0F));
		}

		[XmlAttribute("Address")]
		public string Address
		{
			get
			{
				// With BlockIndex -1 only the offset is written, e.g. "20"; otherwise it gives
				// e.g. "3:16".
				return string.Format(this.BlockIndex != -1 ? "{0}:{1}" : "{1}", this.BlockIndex, this.BlockOffset);
			}
			set
			{
				string[] parts = value.Split(new char[] { ':' }, StringSplitOptions.RemoveEmptyEntries);
				// Text with more than one colon is ignored and the previous address kept.
				if ((parts.Length == 0) || (parts.Length > 2))
					return;
				if (parts.Length == 2)
					BlockIndex = StringToInt(parts[0]);
				else if (parts.Length == 1)
					BlockIndex = -1;
				// "3:0x10" gives BlockIndex 3 and BlockOffset 16; "20" gives BlockIndex -1 and
				// BlockOffset 20.
				BlockOffset = StringToInt(parts[parts.Length - 1]);
			}
		}

		[XmlAttribute("Dimension")]
		public string DimensionsXml
		{
			get
			{
				string result = string.Empty;
				foreach (int Dimension in Dimensions)
				{
					// Each dimension is prefixed with "x", so [2,3] gives "x2x3"; the setter drops
					// the empty leading part when reading it back.
					result = string.Format("{0}x{1}", result, Dimension);
				}
				return result;
			}
			set
			{
				string[] names = value.Split(new char[] { 'x' }, StringSplitOptions.RemoveEmptyEntries);
				int[] dimensions = new int[names.Length];
				int elements = 1;

				// Try to set value; ignore exceptions
				for (int i = 0; i < names.Length; ++i)
				{
					// An unparsable part becomes 0, which makes the product 0 and leaves the old
					// dimensions in place.
					int.TryParse(names[i], out dimensions[i]);
					elements *= dimensions[i];
				}
				// "2x3" gives dimensions [2,3] and ArrayElementCount 6.
				if (elements > 0)
				{
					Dimensions = dimensions;
					ArrayElementCount = elements;
				}
			}
		}

		[XmlAttribute("Offset"), DefaultValue(0.0)]
		public double QuantisationOffset
		{
			get
			{
				return _QuantisationOffset;
			}
			set
			{
				_QuantisationOffset = value;
			}
		}

		[XmlAttribute("Gain"), DefaultValue(1.0)]
		public double QuantisationGain
		{
			get
			{
				return _QuantisationGain;
			}
			set
			{
				_QuantisationGain = value;
			}
		}

		[XmlAttribute]
		public uint BitMask
		{
			get
			{
				return _BitMask;
			}
			set
			{
				_BitMask = value;
				BitShift = 0;
				if (_BitMask != 0)
				{
					// Finds the lowest set bit: a mask of 0x0C gives BitShift 2.
					while ((_BitMask & (1 << BitShift)) == 0)
						BitShift += 1;
				}
			}
		}

		[XmlArray("StaticFields"), XmlArrayItem("StaticField")]
		public List<DLSStaticProperty> ChildrenXml
		{
			get
			{
				if (_Children == null)
				{
					// Created on first access so the XML serializer has a list to add child fields
					// to.
					_Children = new List<DLSStaticProperty>();
				}

				return _Children;
			}
		}

		public DataType DataType
		{
			get
			{
				switch (_DataType)
				{
					case SelveVio.DataType.Date:
					case SelveVio.DataType.Time:
						// Date and Time are reported to callers as String, while _DataType keeps
						// the stored kind for Data's size choice.
						return SelveVio.DataType.String;
				}

				return _DataType;
			}
		}

		public PropertyType PropertyType
		{
			get { return SelveVio.PropertyType.Lap; }
		}

		public bool HasChildren
		{
			get { return ((_Children != null) && (_Children.Count > 0)); }
		}

		[XmlIgnore]
		public Property[] Children
		{
			get
			{
				return _Children.ToArray();
			}
		}

		public Property GetProperty(string name)
		{
			return _Children.Find((p) => { return string.Compare(p.Name, name, true) == 0; });
		}

		public byte[] Data
		{
			get
			{
				if (StatusBlockProperty.StatusBlock == null)
					return null;

				try
				{
					int stride = 0;
					// stride is the bits per element: the low byte of the type for numbers, fixed
					// values for dates, times and strings.
					switch (_DataType & SelveVio.DataType.Mask)
					{
						case SelveVio.DataType.None:
							return null;
						case SelveVio.DataType.Int:
						case SelveVio.DataType.UInt:
						case SelveVio.DataType.Real:
							stride = (int)_DataType & 0xFF;
							break;
						case SelveVio.DataType.Date:
						case SelveVio.DataType.Time:
							stride = 24;
							break;
						case SelveVio.DataType.String:
							stride = 8;
							break;
					}

					// A 16-bit Int array of 3 elements needs 48 bits, so 6 bytes are copied; a
					// scalar counts as one element.
					int bitCount = stride * Math.Max(1, ArrayElementCount);
					byte[] result = new byte[(bitCount + 7) / 8];

					Array.Copy(StatusBlockProperty.StatusBlock, StatusBlockOffset, result, 0, result.Length);
					return result;
				}
				catch
				{
					// A copy that runs past the end of the block lands here and yields null
					// instead of an exception.
					return null;
				}
			}
		}
		[XmlAttribute]
		public string Unit { get; set; }

		internal int StatusBlockOffset
		{
			get
			{
				int shift = 0;
				if (BlockIndex != -1)
					shift = ByteOrderHelper.Swap(BitConverter.ToUInt16(StatusBlockProperty.StatusBlock, BlockIndex * 2));
				shift += BlockOffset;
				return shift;
			}
		}

		private double GetValue(ReadOnlySpan<byte> data)
		{
			double value;
			ulong BinValue;

			// size is the low byte of the type, read as a bit width; widths of 8 bits or less take
			// only the first byte.
			int size = (int)DataType & 0xFF;
			switch (size)
			{
				case 1:
				case 2:
				case 4:
				case 8:
					BinValue = data[0];
					break;
				case 16:
					BinValue = data.ToUInt16BigEndian();
					break;
				case 32:
					BinValue = data.ToUInt32BigEndian();
					break;
				case 64:
					BinValue = data.ToUInt64BigEndian();
					break;
				default:
					throw new NotSupportedException();
			}

			if (BitMask > 0)
				BinValue &= BitMask;
			if (BitShift > 0)
				BinValue >>= BitShift;

			DataType dataType = _DataType & SelveVio.DataType.Mask;
			switch (dataType)
			{
				case SelveVio.DataType.UInt:
					value = BinValue;
					break;
				case SelveVio.DataType.Int:
					{
						// Sign-extends from the declared width: for 12 bits, 0xFFF has bit 0x800
						// set and becomes -1.
						ulong signBit = (1ul << (((int)DataType & 0xFF) - 1));
						if ((BinValue & signBit) != 0)
							BinValue |= ~(signBit - 1);
						value = (long)BinValue;
						break;
					}
				case SelveVio.DataType.Real:
					switch (size)
					{
						case 32:
							// The masked bits are reinterpreted as an IEEE float, not converted
							// numerically.
							value = BitConverter.ToSingle(BitConverter.GetBytes((UInt32)BinValue), 0);
							break;
						case 64:
							value = BitConverter.ToDouble(BitConverter.GetBytes(BinValue), 0);
							break;
						default:
							throw new NotSupportedException();
					}
					break;
				default:
					throw new NotSupportedException();
			}

			// Linear scaling: raw 100 with offset -40 and gain 0.5 gives 10.
			value = _QuantisationOffset + value * _QuantisationGain;

			return value;
		}
	}
}
