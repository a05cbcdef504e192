/*
 * Tears down the event provider under the object's lock: it unadvises each registered sink by its
 * cookie, releases the connection point and then clears both fields. Any exception is swallowed,
 * and the fields are cleared anyway.
 */
#pragma warning disable 465
namespace TelDSTClient4.Net {
using System;
using System.Runtime.InteropServices;

internal sealed partial class _ITelDSTDataFlowEvents_EventProvider
{
    // Unadvises every sink and releases the connection point (Dispose calls it).
    public void Finalize()
    {
        lock(this) {
            try {
                if (this.m_ConnectionPoint != null) {
                    foreach (_ITelDSTDataFlowEvents_SinkHelper sink in this.m_aEventSinkHelpers)
                        this.m_ConnectionPoint.Unadvise(sink.m_dwCookie);
                    Marshal.ReleaseComObject(this.m_ConnectionPoint);
                }
            } catch (Exception) { }
            this.m_ConnectionPoint = null;
            this.m_aEventSinkHelpers = null;
        }
    }
}
}
