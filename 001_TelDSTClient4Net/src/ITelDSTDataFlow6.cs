/*
 * Declares ITelDSTDataFlow6, a COM dual interface that repeats every ITelDSTDataFlow5 member with
 * the same DispIds and in the same order. It then adds three wide calls, StartAcquisition4,
 * StartAcquisition5 and LoadSystemSetup, which take up to ten VARIANT arguments, some of them
 * optional. Calls pass straight to the native object through runtime-generated stubs, and failing
 * HRESULTs become COMExceptions.
 */
namespace TelDSTClient4.Net
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// This IID differs from the base interface's, so a cast to it succeeds only if the native
    /// object answers QueryInterface for it.
    /// </summary>
    [ComImport, Guid("BC2C1515-1F85-4BEE-A725-623608C1E696"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface ITelDSTDataFlow6 : ITelDSTDataFlow5
    {
        /// <summary>
        /// DispIds 1 to 29 repeat the base interface's values, so late-bound callers reach the same
        /// native methods whichever interface they hold. The order of the declarations must still
        /// match the native vtable.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(1)]
        void StartAcquisition([In, MarshalAs(UnmanagedType.I4)] int bNotifyEvents, [In, MarshalAs(UnmanagedType.I4)] int nDSTFlow);
        [DispId(2), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StopAcquisition();
        [DispId(3), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(4)]
        void GetChan([In, MarshalAs(UnmanagedType.I4)] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        [DispId(17), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void RefreshChannels(int lFlags);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(24)]
        void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        [DispId(25), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(27)]
        void GetChanInfoList([In, MarshalAs(UnmanagedType.I4)] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(28)]
        void GetChanInfoList2([In, MarshalAs(UnmanagedType.I4)] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(29)]
        void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        /// <summary>
        /// Parameters marked Struct marshal each managed value as a VARIANT: an int becomes VT_I4,
        /// a string VT_BSTR, and null VT_EMPTY. The first six are required and the last four are
        /// Optional, so C# callers may leave off trailing ones. The compiler then passes
        /// Type.Missing, which reaches native code as an omitted-argument VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime), DispId(30)]
        void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
        /// <summary>
        /// The same ten-VARIANT shape as StartAcquisition4, except that only the first five are
        /// required and vParam6 onward may be omitted.
        /// </summary>
        [DispId(31), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
        /// <summary>
        /// Only vParam1 is required. For example, a call with one argument sends vParam2 through
        /// vParam10 as nine omitted-argument VARIANTs.
        /// </summary>
        [DispId(32), MethodImpl(MethodImplOptions.InternalCall, MethodCodeType=MethodCodeType.Runtime)]
        void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam7, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam8, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam9, [In, Optional, MarshalAs(UnmanagedType.Struct)] object vParam10);
    }
}
