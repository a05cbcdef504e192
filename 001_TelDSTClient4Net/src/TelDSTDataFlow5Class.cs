/*
 * Wraps a COM class so .NET code can create it with new and call its methods for starting and
 * stopping acquisition, looking up channels and reading properties. Every member is extern with no
 * managed body, and the runtime forwards each call to the COM object created from the class GUID.
 * Results come back as runtime callable wrappers or as objects marshaled from VARIANTs, and
 * notifications arrive through Event, which the runtime connects to the COM event source named in
 * the attributes.
 */
namespace TelDSTClient4.Net
{
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The Guid is the CLSID that new uses for COM activation. ComSourceInterfaces takes a
    /// null-separated list of interface names ending in a double null, so the trailing \0\0 has to
    /// stay.
    /// </summary>
    [Guid("511F08ED-126B-4B61-A218-53DCD972C156"), TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0"), ComImport]
    public class TelDSTDataFlow5Class : ITelDSTDataFlow5, TelDSTDataFlow5, _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// The runtime forwards adding and removing handlers to the COM connection point for the
        /// source interface, so handlers run whenever the COM object raises the event.
        /// </summary>
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(5)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        /// <summary>
        /// The count comes back in plNumChan and the data as a VARIANT in pInfos. The next method
        /// takes the same kind of flag but returns a typed TelDSTChanInfos interface instead.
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
        /// Each object parameter is marshaled as a VARIANT, so boxed numbers, strings or null can
        /// be passed, and the COM side decides how to read them.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(24)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(25)]
        public virtual extern void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2, [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4, [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6, [In, MarshalAs(UnmanagedType.Struct)] object vParam7);
        [MethodImpl(MethodImplOptions.InternalCall), DispId(29)]
        public virtual extern void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);
    }
}
