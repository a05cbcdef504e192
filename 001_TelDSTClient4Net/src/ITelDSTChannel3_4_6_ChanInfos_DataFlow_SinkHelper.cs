/*
 * Declares the managed COM views of a data-flow server: an event sink that forwards a
 * three-integer event to a delegate, an enumerable channel collection, the level 3, 4 and 6
 * channel interfaces, and the acquisition-control interface. GetChan hands back a bare IUnknown
 * that a caller casts to the wanted channel level before reading samples with GetValues or
 * GetValues2. Each derived channel interface repeats its base members with the same DispIds,
 * because COM interop builds a ComImport interface's vtable only from the members it declares
 * itself.
 */
using System.Collections;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelDSTClient4.Net;

/// <summary>
/// Exposes no class interface, so COM sees only the event interface the helper implements.
/// </summary>
[TypeLibType(TypeLibTypeFlags.FHidden)]
[ClassInterface(ClassInterfaceType.None)]
public sealed class _ITelDSTDataFlowEvents_SinkHelper : _ITelDSTDataFlowEvents
{
    /// <summary>
    /// Stays null until a subscriber assigns it; while it is null, Event drops incoming calls.
    /// </summary>
    public _ITelDSTDataFlowEvents_EventEventHandler m_EventDelegate;

    public int m_dwCookie;

    /// <summary>
    /// Passes the three arguments through unchanged and in the same order.
    /// </summary>
    public void Event(int a, int b, int c)
    {
        m_EventDelegate?.Invoke(a, b, c);
    }

    /// <summary>
    /// Internal, so only this assembly can create a sink; both fields start cleared.
    /// </summary>
    internal _ITelDSTDataFlowEvents_SinkHelper()
    {
        m_dwCookie = 0;
        m_EventDelegate = null;
    }
}

[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDispatchable)]
[Guid("059092A7-15AD-4D35-8E96-E63BE476E109")]
[DefaultMember("Item")]
[ComImport]
public interface ITelDSTChanInfos : IEnumerable
{
    /// <summary>
    /// DispId -4 is the standard COM new-enum slot; the custom marshaler turns the returned
    /// IEnumVARIANT into a .NET IEnumerator, which is what lets foreach walk the collection.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType = "System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
    [DispId(-4)]
    [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
    new IEnumerator GetEnumerator();

    /// <summary>
    /// DispId 0 with DefaultMember makes this the default member; the index travels as a VARIANT,
    /// so the COM side decides which index types it accepts, and the element comes back as
    /// IDispatch.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType = MethodCodeType.Runtime)]
    [DispId(0)]
    [return: MarshalAs(UnmanagedType.IDispatch)]
    object Item([In][MarshalAs(UnmanagedType.Struct)] object Index);
}

/// <summary>
/// Adds nothing new; it repeats GetValues and GetInfo so its slots match ITelDSTChannel2.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("749CA816-B383-4596-A56C-A4BAF1264560")]
public interface ITelDSTChannel3 : ITelDSTChannel2
{
    /// <summary>
    /// The range and cap go in by value, while pData and lNumSamples are passed by reference so the
    /// COM side can write back the data and the count.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    new void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(15)]
    new void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("096EC278-630B-438F-9EF1-7A9C9C84B95D")]
public interface ITelDSTChannel4 : ITelDSTChannel3
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    new void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(15)]
    new void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
}

/// <summary>
/// Declaration order sets the vtable slot order, so moving or inserting a member shifts every later
/// early-bound call; DispIds only steer late-bound calls.
/// </summary>
[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("D7D45175-AEFA-4ADE-849D-7C8F25857396")]
public interface ITelDSTChannel6 : ITelDSTChannel5
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    new void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

    /// <summary>
    /// Channel description, read when the channel table is turned into a DCP; the DispIds fill the
    /// gaps 2 to 14, 16 and 22.
    /// </summary>
    [DispId(2)]
    string Name { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    [DispId(3)]
    string Units { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    [DispId(4)]
    string Description { [MethodImpl(MethodImplOptions.InternalCall)] [return: MarshalAs(UnmanagedType.BStr)] get; }

    [DispId(5)]
    int Decimals { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>Samples per second.</summary>
    [DispId(6)]
    int SampleRate { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(15)]
    new void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);

    /// <summary>Time of the first sample, in ns.</summary>
    [DispId(16)]
    double TimeStartOffset { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    [DispId(22)]
    TEnumEntryArray EnumConfiguration { [MethodImpl(MethodImplOptions.InternalCall)] get; }

    /// <summary>
    /// Unlike GetValues, the count is an out parameter that needs no initial value, and pStatus is
    /// sent and returned as a VARIANT next to the data.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(21)]
    new void GetValues2([In] int lFirstSample, [In] int lLastSample, [In][Out][MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, out int lNumSamples, [In][Out][MarshalAs(UnmanagedType.Struct)] ref object pStatus);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(23)]
    [return: MarshalAs(UnmanagedType.BStr)]
    string GetBitFieldConfiguration([In] int Index);
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("37EB7ACA-5866-4368-9558-ECCF13BEEC09")]
public interface ITelDSTDataFlow
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(2)]
    void StopAcquisition();

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(3)]
    int GetChanIndex([In][MarshalAs(UnmanagedType.BStr)] string sName);

    /// <summary>
    /// Casting the returned object to a channel interface makes the runtime query the COM object
    /// for it, and the cast fails if the object lacks that interface.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(4)]
    void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(5)]
    void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(17)]
    void RefreshChannels(int lFlags);

    /// <summary>
    /// The two options are VARIANTs whose accepted contents are set by the COM side.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(24)]
    void StartAcquisition2([In][MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In][MarshalAs(UnmanagedType.Struct)] object vOpt1, [In][MarshalAs(UnmanagedType.Struct)] object vOpt2);
}
