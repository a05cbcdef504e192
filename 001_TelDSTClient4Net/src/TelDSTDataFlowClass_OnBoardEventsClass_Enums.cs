namespace TelDSTClient4.Net
{
    using System;
    using System.Reflection;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;
    using System.Security;

    /// <summary>
    /// Classe .NET per interfaccia ITelDSTDataFlow.
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), Guid("BA5CEE5C-343B-433B-A346-708CD16EB780"), ComSourceInterfaces("TelDSTClient4.Net._ITelDSTDataFlowEvents\0\0")]
    public class TelDSTDataFlowClass : ITelDSTDataFlow, TelDSTDataFlow, _ITelDSTDataFlowEvents_Event
    {
        public virtual extern event _ITelDSTDataFlowEvents_EventEventHandler Event;
        /// <summary>
        /// The notify flag is an int, not a bool, because it crosses the boundary as a 32-bit COM
        /// value; nonzero asks for status events, which then arrive through
        /// _ITelDSTDataFlowEvents.Event.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        public virtual extern void StartAcquisition([In] int bNotifyEvents, [In] int nDSTFlow);
        /// <summary>
        /// Stops the acquisition begun by StartAcquisition or StartAcquisition2.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(2)]
        public virtual extern void StopAcquisition();
        /// <summary>
        /// The returned index is the value to hand to GetChan; what the native side returns for an
        /// unknown name cannot be seen here.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(3)]
        public virtual extern int GetChanIndex([In, MarshalAs(UnmanagedType.BStr)] string sName);
        /// <summary>
        /// The channel arrives as a bare IUnknown, so the caller has to cast it to the expected
        /// interface; a failed cast raises InvalidCastException.
        /// </summary>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(4)]
        public virtual extern void GetChan([In] int iChanIndex, [MarshalAs(UnmanagedType.IUnknown)] out object pChan);
        /// <summary>
        /// The property list also arrives as an untyped IUnknown, so the caller must cast it before
        /// use.
        /// </summary>
        [DispId(5), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void GetLapProperties([MarshalAs(UnmanagedType.IUnknown)] out object pPropList);
        /// <summary>
        /// DispIds jump from 5 to 0x11 and 0x18; each must match the native interface exactly, or
        /// calls through IDispatch reach a different member or fail.
        /// </summary>
        [DispId(0x11), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void RefreshChannels(int lFlags);
        /// <summary>
        /// Both options are marshaled as VARIANTs (UnmanagedType.Struct), so the object passed must
        /// be one that COM interop can convert to a VARIANT.
        /// </summary>
        [DispId(0x18), MethodImpl(MethodImplOptions.InternalCall)]
        public virtual extern void StartAcquisition2([In, MarshalAs(UnmanagedType.BStr)] string bsDeviceName, [MarshalAs(UnmanagedType.Struct), In] object vOpt1, [MarshalAs(UnmanagedType.Struct), In] object vOpt2);
    }

    /// <summary>
    /// Classe.NET per interfaccia collezione eventi ITelDSTOnBoardEvents
    /// </summary>
    [ComImport, TypeLibType(TypeLibTypeFlags.FCanCreate), ClassInterface(ClassInterfaceType.None), DefaultMember("Item"), Guid("CA2E8A7F-5002-4B14-9CC3-522DF608EE06")]
    public class TelDSTOnBoardEventsClass : ITelDSTOnBoardEvents, TelDSTOnBoardEvents, System.Collections.IEnumerable
    {
        /// <summary>
        /// DispId -4 is the COM enumerator slot, and the marshaler turns the native enumerator into
        /// an IEnumerator, so foreach over the collection goes through this method rather than
        /// through Item.
        /// </summary>
        [DispId(-4), MethodImpl(MethodImplOptions.InternalCall), TypeLibFunc(TypeLibFuncFlags.FRestricted)][return: MarshalAs(UnmanagedType.CustomMarshaler, MarshalType="System.Runtime.InteropServices.CustomMarshalers.EnumeratorToEnumVariantMarshaler, CustomMarshalers, Version=4.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a")]
        public virtual extern System.Collections.IEnumerator GetEnumerator();
        /// <summary>
        /// DispId 0 makes Item the default member, matching DefaultMember("Item") on the class, so
        /// late-bound callers can index the collection directly; the index is passed as a VARIANT,
        /// which lets the native side accept more than one index type.
        /// </summary>
        [DispId(0), MethodImpl(MethodImplOptions.InternalCall)][return: MarshalAs(UnmanagedType.IDispatch)]
        public virtual extern object Item([MarshalAs(UnmanagedType.Struct), In] object Index);
    }

    /// <summary>
    /// Tipo enumerativo per stati acquisizione
    /// </summary>
    public enum __MIDL_ITelDSTDataFlow9_0001
    {
        /// <summary>
        /// nessun errore
        /// </summary>
        eAcqS_NoError = 0,
        /// <summary>
        /// errore allocazione memoria
        /// </summary>
        eAcqS_Err_Allocation = 1,
        /// <summary>
        /// errore, acquisizione già in corso
        /// </summary>
        eAcqS_Err_AcqActive = 2,
        /// <summary>
        /// errore, flowdemo non attivato
        /// </summary>
        eAcqS_Err_Start = 4,
        /// <summary>
        /// errore durante il caricamento di System.ini
        /// </summary>
        eAcqS_Err_LoadSysSetup = 8,
        /// <summary>
        /// errore durante il caricamento della tabella del logging
        /// </summary>
        eAcqS_Err_LoadLoggingTable = 0x10,
        /// <summary>
        /// errore durante il caricamento del SIO, un valore invalido
        /// </summary>
        eAcqS_Err_InvalidLicenseData = 0x20,
        /// <summary>
        /// errore relativo al formato degli stream
        /// </summary>
        eAcqS_Err_InvalidFormatData = 0x40,
        /// <summary>
        /// indica che lo stream dei dati ha superato il limite di tempo previsto
        /// </summary>
        eAcqS_Err_MaxStreamTime = 0x80,
        /// <summary>
        /// flowdemo in attesa di ricezione stream dati in arrivo dal FlowServer
        /// </summary>
        eAcqS_WaitingStream = 0x10000,
        /// <summary>
        /// flowdemo in attesa di ricezione dati dall'endpoint
        /// </summary>
        eAcqS_WaitingData = 0x20000,
        /// <summary>
        /// flowdemo in attesa di ricezione tabella del logging dall'endpoint
        /// </summary>
        eAcqS_WaitingTable = 0x40000
    }

    /// <summary>
    /// Tipo enumerativo per livello di priorità
    /// </summary>
    public enum __MIDL_ITelDSTOnBoardEvent_0001
    {
        /// <summary>
        /// priorità bassa
        /// </summary>
        eEventPriorityLow,
        /// <summary>
        /// priorità media
        /// </summary>
        eEventPriorityMedium,
        /// <summary>
        /// priorità alta
        /// </summary>
        eEventPriorityHigh
    }

    /// <summary>
    /// Tipo enumerativo per stati acquisizione
    /// </summary>
    public enum eAcqisitionStatus
    {
        /// <summary>
        /// nessun errore
        /// </summary>
        eAcqS_NoError = 0,
        /// <summary>
        /// errore allocazione memoria
        /// </summary>
        eAcqS_Err_Allocation = 1,
        /// <summary>
        /// errore, acquisizione già in corso
        /// </summary>
        eAcqS_Err_AcqActive = 2,
        /// <summary>
        /// errore, flowdemo non attivato
        /// </summary>
        eAcqS_Err_Start = 4,
        /// <summary>
        /// errore durante il caricamento di System.ini
        /// </summary>
        eAcqS_Err_LoadSysSetup = 8,
        /// <summary>
        /// errore durante il caricamento della tabella del logging
        /// </summary>
        eAcqS_Err_LoadLoggingTable = 0x10,
        /// <summary>
        /// errore durante il caricamento del SIO, un valore invalido
        /// </summary>
        eAcqS_Err_InvalidLicenseData = 0x20,
        /// <summary>
        /// errore relativo al formato degli stream
        /// </summary>
        eAcqS_Err_InvalidFormatData = 0x40,
        /// <summary>
        /// indica che lo stream dei dati ha superato il limite di tempo previsto
        /// </summary>
        eAcqS_Err_MaxStreamTime = 0x80,
        /// <summary>
        /// flowdemo in attesa di ricezione stream dati in arrivo dal FlowServer
        /// </summary>
        eAcqS_WaitingStream = 0x10000,
        /// <summary>
        /// flowdemo in attesa di ricezione dati dall'endpoint
        /// </summary>
        eAcqS_WaitingData = 0x20000,
        /// <summary>
        /// flowdemo in attesa di ricezione tabella del logging dall'endpoint
        /// </summary>
        eAcqS_WaitingTable = 0x40000
    }

    /// <summary>
    /// Tipo enumerativo per livello di priorità
    /// </summary>
    public enum eEventPriority
    {
        /// <summary>
        /// priorità bassa
        /// </summary>
        eEventPriorityLow,
        /// <summary>
        /// priorità media
        /// </summary>
        eEventPriorityMedium,
        /// <summary>
        /// priorità alta
        /// </summary>
        eEventPriorityHigh
    }
}
