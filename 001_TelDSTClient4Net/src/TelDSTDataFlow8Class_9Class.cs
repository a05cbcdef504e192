/*
 * Declares two managed wrappers for COM coclasses so .NET code can create the components and call
 * them by name. Each method is `extern` with `InternalCall`, so the runtime forwards every call,
 * with its marshaled arguments, to the underlying COM object, and no state is kept on the managed
 * side. The two classes expose the same members under the same DispIds. TelDSTDataFlow9Class adds
 * GetAcquisitionStatus. Both expose one event, which is delivered through the source interface
 * named in `ComSourceInterfaces`.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelDSTClient4.Net
{
    /// <summary>
    /// The Guid is the CLSID the runtime uses to create the COM object when this class is
    /// constructed with `new`. `ClassInterfaceType.None` means no class interface is generated, so
    /// callers reach the members through the implemented interfaces. The source-interface string
    /// ends in "\0\0" because the attribute takes a null-separated list that must end with a double
    /// null.
    /// </summary>
    [ComImport, Guid("A2D2B6FD-0AC1-4648-8618-4AC81E3FE90F"), ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0")]
    public class TelDSTDataFlow8Class : ITelDSTDataFlow8, TelDSTDataFlow8, _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// Adding or removing a handler subscribes or unsubscribes through the COM event source
        /// interface. Handlers run when the COM object fires the event, possibly on a thread other
        /// than the one that subscribed.
        /// </summary>
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        /// <summary>
        /// Both arguments are plain 32-bit ints passed by value. No method here sets `PreserveSig`,
        /// so a failing HRESULT from the COM side surfaces as an exception rather than a return
        /// code.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        /// <summary>
        /// `lFlags` has no `[In]` attribute, but as a by-value int it still marshals only into the
        /// call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x11)]
        public virtual extern void RefreshChannels(int lFlags);
        /// <summary>
        /// The device name is marshaled as a COM BSTR. `UnmanagedType.Struct` on an `object`
        /// marshals it as a VARIANT, so the two options can carry any VARIANT-compatible value.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x18)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        /// <summary>
        /// All seven VARIANT parameters are required. Unlike the later start variants, none is
        /// marked `Optional`.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x19)]
        public virtual extern void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        /// <summary>
        /// The count and the info collection both return through out parameters. The info arrives
        /// as a VARIANT and surfaces as a plain object that callers must cast or inspect.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1B)]
        public virtual extern void GetChanInfoList([In] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        /// <summary>
        /// The same query as GetChanInfoList with the same flag, but the result comes back as the
        /// typed TelDSTChanInfos interface instead of a count plus a VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1C)]
        public virtual extern void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        /// <summary>
        /// The out parameter is marshaled as an interface pointer and wrapped in the typed
        /// TelDSTOnBoardEvents interface.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1D)]
        public virtual extern void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        /// <summary>
        /// DispId 30 is 0x1E, which fills the gap between OnboardEvents (0x1D) and
        /// StartAcquisition5 (0x1F). Six parameters are required and the last four are marked
        /// `Optional`, so COM-aware callers may leave them out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(30)]
        public virtual extern void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        /// <summary>
        /// Five parameters are required and five optional, one fewer required than
        /// StartAcquisition4, though both take ten in all.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1f)]
        public virtual extern void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        /// <summary>
        /// Only the first VARIANT is required. The other nine carry `Optional`, so a
        /// single-argument call is allowed.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x20)]
        public virtual extern void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam2, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam3, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam4, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);
        /// <summary>
        /// This has the same signature shape as StartAcquisition5, five required and five optional,
        /// but is dispatched under a different DispId, 0x29.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x29)]
        public virtual extern void StartAcquisition6([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        /// <summary>
        /// Takes no arguments and returns nothing, so any failure can only surface as an exception
        /// from the COM call.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        public virtual extern void StopAcquisition();
        /// <summary>
        /// Resolves a name, passed as a BSTR, to an int that is returned directly as the method's
        /// result. GetChan takes an int index.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        /// <summary>
        /// The channel comes back as a raw IUnknown wrapped in an object, so callers must cast it
        /// to whatever interface they need before use.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        /// <summary>
        /// Like GetChan, this returns through an IUnknown out parameter, so the property list must
        /// be cast by the caller.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
    }

    /// <summary>
    /// This is a separate coclass with its own CLSID. It implements the newer interface pair but
    /// fires the same event source interface as TelDSTDataFlow8Class.
    /// </summary>
    [ComImport, ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0"), TypeLibType(TypeLibTypeFlags.FCanCreate), Guid("759FBA5D-CC7A-48E2-B9D4-BCC6FFD1AAA0")]
    public class TelDSTDataFlow9Class : ITelDSTDataFlow9, TelDSTDataFlow9, _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// Subscribes through the same event source interface as the other class, so one handler
        /// type serves both.
        /// </summary>
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x11)]
        public virtual extern void RefreshChannels(int lFlags);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x18)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x19)]
        public virtual extern void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1B)]
        public virtual extern void GetChanInfoList([In] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1C)]
        public virtual extern void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1D)]
        public virtual extern void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(30)]
        public virtual extern void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x1f)]
        public virtual extern void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x20)]
        public virtual extern void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam2, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam3, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam4, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam5, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x29)]
        public virtual extern void StartAcquisition6([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam6, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam7, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam8, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam9, [Optional, MarshalAs(UnmanagedType.Struct), In] object vParam10);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        public virtual extern void StopAcquisition();
        /// <summary>
        /// This method exists only on this class. The status comes back as a VARIANT return value
        /// rather than an out parameter, and DispId 0x2b sits above every other id in either class.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0x2b)]
        [return: MarshalAs(UnmanagedType.Struct)]
        public virtual extern object GetAcquisitionStatus();

        /// <summary>
        /// This keeps the same DispId 3 as in TelDSTDataFlow8Class, so late-bound callers reach the
        /// same member by id on either coclass.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        /// <summary>
        /// This keeps the same DispId 5 and IUnknown out parameter as the other class, so the
        /// caller still has to cast the result.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
    }
}
