/*
 * Declares the managed view of a COM telemetry-channel library, so .NET code can create its
 * objects and call them. It covers a property-list interface, creatable channel and
 * channel-collection classes, and the record structs they exchange. No member has a managed body.
 * Calls go to the COM object the runtime creates from each class's Guid, and results come back
 * through ref or out parameters and VARIANT-marshalled objects. The structs carry Guids and fixed
 * layouts so they can travel inside VARIANTs and SAFEARRAYs as records. The numbered channel
 * classes grow in steps, the later ones adding GetValues2, bit-field and enum configuration, and
 * descriptive properties.
 */
namespace TelDSTClient4.Net
{
	using System.Collections;
	using System.Reflection;
	using System.Runtime.CompilerServices;
	using System.Runtime.InteropServices;

	/// <summary>
	/// Dual interface, so callers can bind through the vtable or through IDispatch. For a ComImport
	/// interface the declaration order fixes the vtable slots, so reordering, inserting or removing
	/// methods breaks early-bound calls even when the DispIds stay the same.
	/// </summary>
	[ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("FCBA1B52-40DA-4DAA-B2C0-9D6A491D7DB1")]
	public interface ITelPropList
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		void GetPropertyCount(int bLocal, ref int iPropCount);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
		void GetPropertyIndex([MarshalAs(UnmanagedType.BStr)] string sType, [MarshalAs(UnmanagedType.BStr)] string sName, ref int iProp);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
		void GetPropertyType(int iProp, [MarshalAs(UnmanagedType.BStr)] ref string sType);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
		void GetPropertyName(int iProp, [MarshalAs(UnmanagedType.BStr)] ref string sName);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
		void GetPropertyData(int iProp, [MarshalAs(UnmanagedType.Struct)] ref object pReturnData);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(6)]
		void SetPropertyData(int iProp, [MarshalAs(UnmanagedType.Struct)] ref object pReturnData);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(7)]
		void GetPropertyInfo(int iPropIndex, [MarshalAs(UnmanagedType.Struct)] ref object pInfo);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(8)]
		void AddProperty([MarshalAs(UnmanagedType.BStr)] string sType, [MarshalAs(UnmanagedType.BStr)] string sName, [MarshalAs(UnmanagedType.Struct)] ref object pData);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(9)]
		void RemoveProperty(int iPropIndex);
		[MethodImpl(MethodImplOptions.InternalCall), DispId(10)]
		void GetParentPropList([MarshalAs(UnmanagedType.IUnknown)] ref object pParentPropList);
	}

	/// <summary>
	/// DefaultMember makes Item the default for late-bound callers. IEnumerable lets foreach walk
	/// the collection through GetEnumerator.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[DefaultMember("Item")]
	[ComImport, Guid("B687E3FD-7B2A-4040-A371-FF2595022653"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChanInfosClass : TelDSTChanInfos, ITelDSTChanInfos, IEnumerable
	{
		/// <summary>
		/// DispId -4 is the standard new-enumerator id. The custom marshaler wraps the returned
		/// IEnumVARIANT as a managed IEnumerator.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(-4), TypeLibFunc(TypeLibFuncFlags.FRestricted)]
		[return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
		public virtual extern IEnumerator GetEnumerator();

		/// <summary>
		/// DispId 0 is the standard default-value id. Index is sent as a VARIANT, and the result is
		/// an IDispatch object that callers must cast.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(0)]
		[return: MarshalAs(UnmanagedType.IDispatch)]
		public virtual extern object Item([In, MarshalAs(UnmanagedType.Struct)] object Index);
	}

	/// <summary>
	/// The Guid identifies this record type when entries are marshalled as VT_RECORD inside a
	/// SAFEARRAY.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, Pack=8), Guid("5D5E20D9-F4A1-4526-AC13-B575FA2FFFE4")]
	public struct TBitmapEntry
	{
		/// <summary>
		/// Because of Pack=8 and sequential layout, the BStr pointer after this byte is aligned to
		/// pointer size, leaving padding. The layout must match the record the COM side expects.
		/// </summary>
		public byte BitIndex;
		[MarshalAs(UnmanagedType.BStr)]
		public string TextOn;
		[MarshalAs(UnmanagedType.BStr)]
		public string TextOff;
		[MarshalAs(UnmanagedType.BStr)]
		public string BitmappedChannelName;
	}

	[StructLayout(LayoutKind.Sequential, Pack=4), Guid("CABE742E-9D36-4520-9A2E-0C2464FCC165")]
	public struct TBitmapEntryArray
	{
		/// <summary>
		/// Marshalled as a SAFEARRAY of VT_RECORD elements, each described through TBitmapEntry's
		/// Guid.
		/// </summary>
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_RECORD)]
		public TelDSTClient4.Net.TBitmapEntry[] BitmappedChannels;
	}

	[StructLayout(LayoutKind.Sequential, Pack=4), Guid("07E434BD-233C-4DCA-AB3C-D5F33DD68834")]
	public struct TDSTOnBoardEventTimestamp
	{
		public uint Seconds;
		public uint NanoSeconds;
	}

	[StructLayout(LayoutKind.Sequential, Pack=8), Guid("08ECEE59-243B-482B-B018-BF6B9032E92C")]
	public struct TEnumEntry
	{
		/// <summary>
		/// The double comes first, so the following BStr pointer needs no extra padding under
		/// Pack=8.
		/// </summary>
		public double Value;
		[MarshalAs(UnmanagedType.BStr)]
		public string Text;
	}

	[StructLayout(LayoutKind.Sequential, Pack=4), Guid("CCD64652-5297-49FF-A1ED-F4B7C2196C10")]
	public struct TEnumEntryArray
	{
		[MarshalAs(UnmanagedType.SafeArray, SafeArraySubType=VarEnum.VT_RECORD)]
		public TelDSTClient4.Net.TEnumEntry[] EnumConfigurations;
	}

	/// <summary>
	/// Only GetValues and GetInfo are declared directly. The rest of the behaviour comes through
	/// the interfaces it implements.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("7FAE2C56-AB75-42FE-9F7D-BDE8BA06C3D8"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannel2Class : TelDSTChannel2, ITelDSTChannel2
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
		public virtual extern void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
	}

	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("D2F88955-5C28-4581-9AF3-44B71D50BD60"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannel3Class : TelDSTChannel3, ITelDSTChannel3
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
		public virtual extern void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
	}

	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("7F1C86B2-FB7C-40FE-95C6-E6C0FFFFFA23"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannel4Class : TelDSTChannel4, ITelDSTChannel4
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
		public virtual extern void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
	}

	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("F2300193-8B60-42B1-965C-781B3A2A2D63"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannel5Class : TelDSTChannel5, ITelDSTChannel5
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
		public virtual extern void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);

		/// <summary>
		/// Unlike GetValues, pData and pStatus are In and Out, so their caller-set contents are
		/// sent as well as returned. lNumSamples is out, so any prior value is not sent.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(21)]
		public virtual extern void GetValues2([In] int lFirstSample, [In] int lLastSample, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, out int lNumSamples, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pStatus);
	}

	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("301819C9-83A4-4433-A758-67FFAC2CDF9B"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannel6Class : TelDSTChannel6, ITelDSTChannel6
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(15)]
		public virtual extern void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);

		[MethodImpl(MethodImplOptions.InternalCall), DispId(21)]
		public virtual extern void GetValues2([In] int lFirstSample, [In] int lLastSample, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, out int lNumSamples, [In, Out, MarshalAs(UnmanagedType.Struct)] ref object pStatus);

		/// <summary>
		/// Returns a BSTR converted to a managed string for the given int Index.
		/// </summary>
		[MethodImpl(MethodImplOptions.InternalCall), DispId(23)]
		[return: MarshalAs(UnmanagedType.BStr)]
		public virtual extern string GetBitFieldConfiguration([In] int Index);

		/// <summary>
		/// Get-only. Each read of these properties calls into the COM object, and nothing is cached
		/// on the managed side.
		/// </summary>
		[DispId(2)]
		public virtual extern string Name { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(3)]
		public virtual extern string Units { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(4)]
		public virtual extern string Description { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

		[DispId(5)]
		public virtual extern int Decimals { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(6)]
		public virtual extern int SampleRate { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		[DispId(16)]
		public virtual extern double TimeStartOffset { [MethodImpl(MethodImplOptions.InternalCall)] get; }

		/// <summary>
		/// Returns the record by value, with its SAFEARRAY converted to a managed TEnumEntry array.
		/// </summary>
		[DispId(22)]
		public virtual extern TEnumEntryArray EnumConfiguration { [MethodImpl(MethodImplOptions.InternalCall)] get; }
	}

	/// <summary>
	/// The base channel class, which declares only GetValues directly.
	/// </summary>
	[TypeLibType(TypeLibTypeFlags.FCanCreate)]
	[ComImport, Guid("8E3B4C67-CB3E-42FF-B557-38639424E961"), ClassInterface(ClassInterfaceType.None)]
	public class TelDSTChannelClass : TelDSTChannel, ITelDSTChannel
	{
		[MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
		public virtual extern void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);
	}
}
