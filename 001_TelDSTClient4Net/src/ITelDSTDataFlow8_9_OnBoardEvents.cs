/*
 * Declares COM dual interfaces that let .NET code start and stop data acquisition, look up
 * channels, load setups and query status on a server object, plus a collection interface for
 * enumerating and indexing objects. The channel lookup runs in two steps: GetChanIndex turns a
 * name into an index, and GetChan turns that index into an object. ITelDSTDataFlow9 repeats every
 * ITelDSTDataFlow8 member in the same order with the same DispIds, then appends one status query.
 * No member sets PreserveSig, so a failing HRESULT from the server arrives as a .NET exception,
 * and declared return values come from the COM retval slot.
 */
using System;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace TelDSTClient4.Net
{
    /// <summary>
    /// Being dual and dispatchable, the interface is reached two ways: late-bound callers by the
    /// DispIds shown, early-bound callers through vtable slots in declaration order. Inserting,
    /// removing or reordering members here shifts the slots and routes calls to the wrong server
    /// method. DispIds need not be contiguous, but each must match the server's own numbering.
    /// </summary>
    [ComImport()]
    [Guid("9411D9AF-E2BC-4FED-8872-089F358AD300")]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface ITelDSTDataFlow8 : ITelDSTDataFlow7
    {
        /// <summary>
        /// Starts the data flow.
        /// </summary>
        /// <param name="bNotifyEvents">if zero, then does not fire events, else fires events</param>
        /// <param name="nDSTFlow">Specifies the type of data flow.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);

        /// <summary>
        /// Stops the current data flow transaction.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void StopAcquisition();

        /// <summary>
        /// Performs a name search of the channel index.
        /// </summary>
        /// <param name="sName">Specifies the channel name that will be used on the search.</param>
        /// <returns>If successful, returns the channel index id of the specified channel name.</returns>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);

        /// <summary>
        /// Gets a channel object by channel index.
        /// </summary>
        /// <param name="iChanIndex">Specifies one of the channel indexes returned by GetChanIndex.</param>
        /// <param name="pChan">Receives the channel specified by iChanIndex.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(4)]
        void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);

        /// <summary>
        /// Gets the lap properties object.
        /// </summary>
        /// <param name="pPropList">Receives the lap properties object.</param>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(5)]
        void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);

        /// <summary>
        /// Refreshes all the channels on the object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(17)]
        void RefreshChannels(int lFlags);

        /// <summary>
        /// MarshalAs Struct sends each object argument as a VARIANT. A .NET null becomes VT_EMPTY,
        /// and ints, strings or arrays map to their VARIANT types, so the two options may be of any
        /// type the server accepts.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(24)]
        void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName,
            [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);

        /// <summary>
        /// None of the seven VARIANT parameters is marked Optional, so a C# caller must supply all
        /// seven arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(25)]
        void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam7);

        /// <summary>
        /// The count comes back in plNumChan and the data in pInfos as a VARIANT. Whatever VARIANT
        /// type the server writes is converted to the matching .NET type, so callers should check
        /// pInfos' runtime type before casting it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(27)]
        void GetChanInfoList([In] int lFlag, out int plNumChan,
            [MarshalAs(UnmanagedType.Struct)] out object pInfos);

        /// <summary>
        /// Takes the same kind of flag as GetChanInfoList but returns a typed interface pointer,
        /// wrapped in a runtime-callable wrapper, instead of a loose VARIANT.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(28)]
        void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);

        /// <summary>
        /// The out parameter receives an interface pointer, which the runtime wraps so the caller
        /// can use it as TelDSTOnBoardEvents directly.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(29)]
        void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);

        /// <summary>
        /// The first six VARIANTs are required and the last four Optional. COM allows optional
        /// parameters only after all required ones, so a new required parameter cannot be placed
        /// after vParam7.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(30)]
        void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        /// <summary>
        /// Only the first five parameters are required, one fewer than StartAcquisition4, even
        /// though both take ten in all.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(31)]
        void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        /// <summary>
        /// Only vParam1 is required, so callers may pass one argument and omit the other nine.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32)]
        void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam3, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        /// <summary>
        /// Has the same parameter shape as StartAcquisition5 but a separate DispId, 41. Late-bound
        /// calls by name or by id therefore reach a different server method.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(41)]
        void StartAcquisition6([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);
    }

    /// <summary>
    /// The runtime builds a ComImport interface's vtable only from the members it declares itself,
    /// not from inherited ones. That is why every ITelDSTDataFlow8 member is declared again here,
    /// hiding the inherited one, in the identical order and with identical DispIds and marshaling.
    /// GetAcquisitionStatus then takes the next slot. Any new member belongs after it.
    /// </summary>
    [ComImport]
    [TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    [Guid("D5C3F0E7-0F5B-4CBB-B335-835B5E2DA26C")]
    public interface ITelDSTDataFlow9 : ITelDSTDataFlow8
    {
        /// <summary>
        /// Must mirror the ITelDSTDataFlow8 declaration exactly; if the signatures drift, the same
        /// call would marshal differently depending on which interface type the caller holds.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(1)]
        void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(2)]
        void StopAcquisition();

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(3)]
        int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);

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
        /// Like the redeclarations around it, this copies DispId 24 and the BSTR plus two-VARIANT
        /// layout unchanged, keeping both the vtable slot and the late-bound id aligned with
        /// ITelDSTDataFlow8.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(24)]
        void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName,
            [In, MarshalAs(UnmanagedType.Struct)] object vOpt1, [In, MarshalAs(UnmanagedType.Struct)] object vOpt2);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(25)]
        void StartAcquisition3([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam7);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(27)]
        void GetChanInfoList([In] int lFlag, out int plNumChan,
            [MarshalAs(UnmanagedType.Struct)] out object pInfos);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(28)]
        void GetChanInfoList2([In] int lFlag, [MarshalAs(UnmanagedType.Interface)] out TelDSTChanInfos pChanInfos);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(29)]
        void OnboardEvents([MarshalAs(UnmanagedType.Interface)] out TelDSTOnBoardEvents pEvents);

        /// <summary>
        /// The Optional markers are copied too, so callers using either interface may leave out the
        /// same trailing four arguments.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(30)]
        void StartAcquisition4([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(31)]
        void StartAcquisition5([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(32)]
        void LoadSystemSetup([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam3, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        /// <summary>
        /// StartAcquisition6 stays last among the repeated members, so the only new slot falls
        /// directly after it.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(41)]
        void StartAcquisition6([In, MarshalAs(UnmanagedType.Struct)] object vParam1, [In, MarshalAs(UnmanagedType.Struct)] object vParam2,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam3, [In, MarshalAs(UnmanagedType.Struct)] object vParam4,
            [In, MarshalAs(UnmanagedType.Struct)] object vParam5, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam6,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam7, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam8,
            [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam9, [Optional, In, MarshalAs(UnmanagedType.Struct)] object vParam10);

        /// <summary>
        /// Takes no arguments and returns a VARIANT converted to a .NET object. The object's
        /// runtime type depends on what the server reports, so callers must inspect it before
        /// casting.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(43)]
        [return: MarshalAs(UnmanagedType.Struct)]
        object GetAcquisitionStatus();
    }

    /// <summary>
    /// Collection interface whose IDispatch, flagged non-extensible, exposes only the two members
    /// listed. DefaultMember marks Item as the default for reflection and late-bound callers, and
    /// extending IEnumerable lets C# iterate it with foreach. From C#, Item must still be called by
    /// name; no indexer is generated.
    /// </summary>
    [ComImport()]
    [Guid("C1EE7542-42B7-4A6A-813F-6965D90445D0")]
    [DefaultMember("Item")]
    [TypeLibType(TypeLibTypeFlags.FNonExtensible | TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface ITelDSTOnBoardEvents : System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the standard new-enumerator id. The custom marshaler wraps the IEnumVARIANT
        /// the server returns so it behaves as a .NET IEnumerator, which foreach calls. FRestricted
        /// hides this member from type browsers and macro languages.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(-4)]
        [TypeLibFunc(TypeLibFuncFlags.FRestricted)]
       [return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        System.Collections.IEnumerator GetEnumerator();

        /// <summary>
        /// DispId 0 is the standard default-value id, which matches DefaultMember. Index travels as
        /// a VARIANT, so any key type the server accepts can be passed, and each element comes back
        /// as an IDispatch pointer wrapped in an object.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall)]
        [DispId(0)]
        [return: MarshalAs(UnmanagedType.IDispatch)]
        object Item([In, MarshalAs(UnmanagedType.Struct)] object Index);
    }
}
