/*
 * Wraps a third COM class with the same member set as the 6 wrapper but a different CLSID, so new
 * activates a different COM class. As in the other wrappers, each extern member forwards to the
 * COM object: strings cross as BSTRs, loosely typed arguments as VARIANTs, and returned objects as
 * runtime callable wrappers. Event is wired by the runtime to the event interface named in
 * ComSourceInterfaces, which gives callers a way to receive notifications from the COM object.
 */
namespace TelDSTClient4.Net
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// FCanCreate marks the class as creatable, and ComImport tells the runtime that creating this
    /// class means activating the COM class whose GUID is given here.
    /// </summary>
    [ClassInterface(ClassInterfaceType.None), TypeLibType(TypeLibTypeFlags.FCanCreate), ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0"), Guid("C8354020-45C8-4A1B-B339-C8BDB15EC1ED"), ComImport]
    public class TelDSTDataFlow7Class : ITelDSTDataFlow7, TelDSTDataFlow7, _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// The runtime connects handlers through the COM source interface, so a handler added here
        /// is removed only when it is unsubscribed or the COM object is released.
        /// </summary>
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        /// <summary>
        /// sName is marshaled as a BSTR, and the COM side computes the int result.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        /// <summary>
        /// plNumChan carries the count, and pInfos carries a VARIANT whose contents the COM object
        /// decides.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(27)]
        public virtual extern void GetChanInfoList([In] int lFlag, out int plNumChan, [MarshalAs(UnmanagedType.Struct)] out object pInfos);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(28)]
        public virtual extern void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(17)]
        public virtual extern void RefreshChannels(int lFlags);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void StopAcquisition();
        /// <summary>
        /// bsDeviceName crosses as a BSTR, and both option arguments cross as VARIANTs.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(24)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        /// <summary>
        /// All seven VARIANT parameters are required, so every one of them must be supplied.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(25)]
        public virtual extern void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(29)]
        public virtual extern void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
        /// <summary>
        /// Six VARIANT arguments are required and four are optional.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(30)]
        public virtual extern void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
        /// <summary>
        /// Five VARIANT arguments are required and five are optional.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(31)]
        public virtual extern void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
        /// <summary>
        /// LoadSystemSetup needs only vParam1; C# callers may leave out vParam2 through vParam10.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(32)]
        public virtual extern void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam2, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam3, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam4, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam5, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam6, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam7, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam8, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam9, [In, MarshalAs(UnmanagedType.Struct), Optional] object vParam10);
    }
}
