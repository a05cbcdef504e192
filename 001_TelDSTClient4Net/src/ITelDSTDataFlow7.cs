/*
 * Declares ITelDSTDataFlow7, a COM dual interface whose member list, parameter marshalling and
 * DispIds (1 to 5, 17, 24, 25 and 27 to 32) match ITelDSTDataFlow6 entry for entry. It adds no
 * methods, so the interface differs from its base only by its IID. Managed code uses it by casting
 * an RCW to it, which triggers a QueryInterface for that IID, and then calls the same acquisition,
 * channel, setup and event methods through runtime-generated COM stubs.
 */
namespace TelDSTClient4.Net
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// A cast to this interface throws InvalidCastException if the native object does not answer
    /// QueryInterface for this Guid.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable), Guid("72E9E53A-71BA-4CF4-9A11-0287090A006C")]
    public interface ITelDSTDataFlow7 : ITelDSTDataFlow6
    {
        /// <summary>
        /// Both arguments cross as 32-bit integers rather than bool, so callers pass the integer
        /// value directly with no bool conversion.
        /// </summary>
        [DispId(1), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition([In, MarshalAs(UnmanagedType.I4)] int bNotifyEvents, [In, MarshalAs(UnmanagedType.I4)] int nDSTFlow);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(2)]
        void StopAcquisition();
        /// <summary>
        /// The managed return value is the native call's retval output. A failing HRESULT throws
        /// before any value is returned.
        /// </summary>
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [DispId(4), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetChan([In, MarshalAs(UnmanagedType.I4)] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        /// <summary>
        /// The property list comes back as an object wrapping the native IUnknown and must be cast
        /// before use.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(5)]
        void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        /// <summary>
        /// With no MarshalAs, lFlags crosses as a plain 32-bit integer.
        /// </summary>
        [DispId(17), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RefreshChannels(int lFlags);
        /// <summary>
        /// bsDeviceName is converted to a BSTR for the call, and the two option objects each go
        /// across as VARIANTs.
        /// </summary>
        [DispId(24), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        /// <summary>
        /// All seven VARIANT parameters are required here, unlike the optional trailing ones in
        /// StartAcquisition4 and StartAcquisition5.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(25)]
        void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [DispId(27), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetChanInfoList([In, MarshalAs(UnmanagedType.I4)] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [DispId(28), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetChanInfoList2([In, MarshalAs(UnmanagedType.I4)] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        /// <summary>
        /// The returned pointer is wrapped in an RCW that holds a native reference until it is
        /// released or collected.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(29)]
        void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        /// <summary>
        /// Slot position matters as much as the DispId: moving this line would shift the vtable
        /// slots of StartAcquisition5 and LoadSystemSetup.
        /// </summary>
        [DispId(30), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
        /// <summary>
        /// Passing fewer than five arguments fails to compile, because vParam1 through vParam5
        /// carry no Optional attribute.
        /// </summary>
        [DispId(31), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
        /// <summary>
        /// Extra trailing arguments beyond vParam1 are optional, and each one supplied is
        /// marshalled as a VARIANT in position order.
        /// </summary>
        [DispId(32), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
    }
}
