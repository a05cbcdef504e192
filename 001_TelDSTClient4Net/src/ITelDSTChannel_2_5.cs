/*
 * Declares the lower channel interfaces of the same COM server: the base channel with GetValues,
 * level 2 adding GetInfo, and level 5 adding GetValues2. Each level redeclares the inherited
 * members first, in the same order and with the same DispIds, because a ComImport interface's
 * vtable comes only from what it declares, so GetValues keeps DispId 1 at every level.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelDSTClient4.Net;

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("1A616C29-8DEB-4DC4-9687-706B8227E73D")]
public interface ITelDSTChannel2 : ITelDSTChannel
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    new void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

    /// <summary>
    /// Declared without new because ITelDSTChannel has no GetInfo; every later level redeclares it
    /// with new at DispId 15.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(15)]
    void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);
}

[ComImport]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[Guid("CF19CB65-81BE-438D-8274-2368B42A938E")]
public interface ITelDSTChannel
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);
}

[Guid("FF113F0A-23B0-41C0-8E2F-10B7E63DC253")]
[TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
[ComImport]
public interface ITelDSTChannel5 : ITelDSTChannel4
{
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(1)]
    new void GetValues([In] int lFirstSample, [In] int lLastSample, [MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, ref int lNumSamples);

    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(15)]
    new void GetInfo([MarshalAs(UnmanagedType.Struct)] ref object pInfo);

    /// <summary>
    /// First level to declare GetValues2; ITelDSTChannel6 redeclares it with new under the same
    /// DispId 21.
    /// </summary>
    [MethodImpl(MethodImplOptions.InternalCall)]
    [DispId(21)]
    void GetValues2([In] int lFirstSample, [In] int lLastSample, [In][Out][MarshalAs(UnmanagedType.Struct)] ref object pData, [In] int lMaxSamples, out int lNumSamples, [In][Out][MarshalAs(UnmanagedType.Struct)] ref object pStatus);
}
