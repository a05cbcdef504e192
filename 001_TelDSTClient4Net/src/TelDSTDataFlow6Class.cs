/*
 * Wraps a COM class that exposes a wider acquisition interface: the base members plus three
 * methods that each take up to ten VARIANT arguments, some of them optional. Calls on the extern
 * members go straight to the COM object activated from this class's GUID, and nothing is stored on
 * the managed side. Objects passed in are marshaled as VARIANTs, objects passed out come back as
 * runtime callable wrappers, and Event is connected by the runtime to the COM event source named
 * in the attributes.
 */
namespace TelDSTClient4.Net
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// ClassInterface None means no class interface is generated, so callers reach these members
    /// only through the interfaces the class implements. The GUID chooses which COM class new
    /// activates.
    /// </summary>
    [ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0"), ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate), Guid("CA317D20-5F93-4926-B2B2-0D8717EE6AA8"), ClassInterface(ClassInterfaceType.None)]
    public class TelDSTDataFlow6Class : ITelDSTDataFlow6, TelDSTDataFlow6, _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// Subscribing sets up a COM connection point for the listed source interface, and
        /// unsubscribing removes it. Handlers run on whatever thread the COM object raises its
        /// events from.
        /// </summary>
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        /// <summary>
        /// Both arguments cross as plain 32-bit integers, so a flag-like value must be passed as an
        /// int rather than a bool.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        /// <summary>
        /// MarshalAs IUnknown returns the raw COM object wrapped as object, so callers must cast it
        /// to the interface they expect.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(27)]
        public virtual extern void GetChanInfoList([In] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(28)]
        public virtual extern void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(17)]
        public virtual extern void RefreshChannels(int lFlags);
        /// <summary>
        /// DispId numbers, not declaration order, identify each member for dispatch calls. Members
        /// can be moved freely, but their numbers must not change.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void StopAcquisition();
        [MethodImpl(MethodImplOptions.InternalCall), DispId(24)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(25)]
        public virtual extern void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(29)]
        public virtual extern void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        /// <summary>
        /// The first six parameters are required and the last four are marked Optional, so C#
        /// callers may leave those four out.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(30)]
        public virtual extern void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
        /// <summary>
        /// Unlike StartAcquisition4, only the first five parameters are required here; the other
        /// five are optional.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(31)]
        public virtual extern void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
        /// <summary>
        /// Only vParam1 is required; the other nine parameters may be omitted.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(32)]
        public virtual extern void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam2, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam3, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam4, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam5, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
    }
}
