/*
 * Declares a COM dual interface for a native data-flow object, covering starting and stopping
 * acquisition, looking up channels by name or index, reading lap properties and channel info
 * lists, and getting an onboard-events object. Each method is a runtime-implemented stub with no
 * managed body, so every call becomes a COM call on the native object. Because none uses
 * PreserveSig, a failing HRESULT is raised as a COMException.
 */
namespace TelDSTClient4.Net
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid is the IID that QueryInterface is asked for when an RCW is cast to this interface.
    /// FDual allows early-bound calls through the vtable and late-bound calls through IDispatch by
    /// DispId.
    /// </summary>
    [ComImport, Guid("521E9C12-5547-4488-900D-915D70568F83"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface ITelDSTDataFlow5 : ITelDSTDataFlow4
    {
        /// <summary>
        /// Declaration order fixes the vtable slot each call uses, because a ComImport interface's
        /// vtable comes only from its own declared members. Reordering or removing an entry sends
        /// later calls to the wrong native method.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
        void StartAcquisition([In, MarshalAs(UnmanagedType.I4)] int bNotifyEvents, [In, MarshalAs(UnmanagedType.I4)] int nDSTFlow);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopAcquisition();
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(3)]
        int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        /// <summary>
        /// The channel comes back as a plain object wrapping the native IUnknown, so the caller
        /// casts it to the interface it expects.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        void GetChan([In, MarshalAs(UnmanagedType.I4)] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(17)]
        void RefreshChannels(int lFlags);
        [DispId(24), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(25)]
        void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        /// <summary>
        /// Returns the channel count plus a VARIANT that arrives as an untyped object, while
        /// GetChanInfoList2 returns the same kind of request as a typed TelDSTChanInfos.
        /// </summary>
        [DispId(27), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetChanInfoList([In, MarshalAs(UnmanagedType.I4)] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(28)]
        void GetChanInfoList2([In, MarshalAs(UnmanagedType.I4)] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        [DispId(29), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
    }
}
