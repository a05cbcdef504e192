namespace TelDSTClient4.Net
{
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Interfaccia eventi flowclient4
    /// </summary>
    [ComImport, Guid("57A38831-3818-4703-A643-8DE5D4B27C40"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch), TypeLibType(TypeLibTypeFlags.FDispatchable)]
    public interface _ITelDSTDataFlowEvents
    {
        /// <summary>
        /// Evento scatenato al termine di un protocollo e contenente informazioni sullo stato dell'acquisizione
        /// </summary>
        /// <param name="nEventCode">Codice evento<see cref="eAcqisitionStatus">eAcqisitionStatus</see></param>
        /// <param name="lData1">Dato aggiuntivo</param>
        /// <param name="lData2">Dato aggiuntivo</param>
        [MethodImpl(MethodImplOptions.InternalCall), DispId(1)]
        void Event(int nEventCode, int lData1, int lData2);
    }

    /// <summary>
    /// Evento scatenato al termine di un protocollo e contenente informazioni sullo stato dell'acquisizione
    /// </summary>
    /// <param name="nEventCode">Codice evento<see cref="eAcqisitionStatus">eAcqisitionStatus</see></param>
    /// <param name="lData1">Dato aggiuntivo</param>
    /// <param name="lData2">Dato aggiuntivo</param>
    [ComVisible(false)]
    public delegate void _ITelDSTDataFlowEvents_EventEventHandler(int nEventCode, int lData1, int lData2);
}
