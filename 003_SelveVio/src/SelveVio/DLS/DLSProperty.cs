/*
 * Holds one named value of a DLSStream as a property. Setting Value derives DataType from the
 * value's runtime type and stores anything that is not a recognised number as a string. It
 * notifies the stream through RaiseNotify, but only when the value actually changes.
 */
using System;
using System.Runtime.InteropServices;

namespace SelveVio.DLS
{
	#region DLSProperty
	class DLSProperty : Property
	{
		#region Fields
		private DLSStream Stream;
		private object _Value;
		#endregion Fields

		#region Constructors
		internal DLSProperty(DLSStream stream, PropertyType propertyType, string name, object value)
		{
			Stream = stream;
			PropertyType = propertyType;
			Name = name;
			Value = value;
		} // DLSProperty
		#endregion Constructors

		#region Properties
		/// <inheritdoc/>
		public string Name { get; internal set; }
		/// <inheritdoc/>
		public PropertyType PropertyType { get; private set; }
		/// <inheritdoc/>
		public DataType DataType { get; internal set; }
		/// <inheritdoc/>
		public byte[] Data
		{
			get
			{
				try
				{
					// Pins the boxed value and copies as many bytes as Marshal.SizeOf reports; any
					// exception yields null.
					byte[] data = new byte[Marshal.SizeOf(Value)];
					GCHandle handle = GCHandle.Alloc(Value, GCHandleType.Pinned);
					Marshal.Copy(handle.AddrOfPinnedObject(), data, 0, data.Length);
					handle.Free();
					return data;
				}
				catch
				{
					return null;
				}
			}
		} // Data
		/// <inheritdoc/>
		public object Value
		{
			get
			{
				return _Value;
			}
			internal set
			{
				// Unchanged values return early, so a null passed at construction leaves DataType
				// at its default and sends no notification.
				if (Object.Equals(_Value, value))
					return;
				_Value = value;
				Type type = (Value is null) ? null : Value.GetType();
				if (type is null)
					DataType = DataType.None;
				else if (type == typeof(sbyte) || type == typeof(short) || type == typeof(int))
					DataType = (DataType)((int)DataType.Int | (Marshal.SizeOf(type) * 8));
				else if (type == typeof(byte) || type == typeof(ushort) || type == typeof(uint))
					DataType = (DataType)((int)DataType.UInt | (Marshal.SizeOf(type) * 8));
				else if (type == typeof(float) || type == typeof(double))
					DataType = (DataType)((int)DataType.Real | (Marshal.SizeOf(type) * 8));
				else
				{
					DataType = DataType.String;
					if (type != typeof(string))
						_Value = value.ToString();
				}
				// The constructor assigns Stream before Value, so this notification always has a
				// stream.
				Stream.RaiseNotify(this);
			}
		} // Value
		/// <inheritdoc/>
		public string Unit { get; internal set; }
		#endregion Properties
	}
	#endregion DLSProperty
}
