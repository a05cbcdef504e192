#pragma warning disable 1591

namespace TelDSTClient4.Net {
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

// Summary:
//     Provides access methods for _ITelDSTDataFlowEvents_Event event.
[ComVisibleAttribute(false)]
internal sealed partial class _ITelDSTDataFlowEvents_EventProvider : 
    _ITelDSTDataFlowEvents_Event, IDisposable
{
    // Summary:
    //     Weak reference to the IConnectionPointContainer interface of the source COM
    //     object.
    private WeakReference m_wkConnectionPointContainer;
    //
    // Summary:
    //     A list of event sink helpers to manage simultaneous
    //     connections to _ITelDSTDataFlowEvents_Event.
    private ArrayList m_aEventSinkHelpers;
    //
    // Summary:
    //     A reference to the interface used to establish a sink model on a connection
    //     point.
    private IConnectionPoint m_ConnectionPoint;

    private void Init()
    {
        IConnectionPoint connectionPoint = null;
        Guid guid = new Guid(new byte[]
        {
            49,
            136,
            163,
            87,
            24,
            56,
            3,
            71,
            166,
            67,
            141,
            229,
            212,
            178,
            124,
            64
        });
        ((IConnectionPointContainer)this.m_wkConnectionPointContainer.Target).FindConnectionPoint(
            ref guid, out connectionPoint);
        this.m_ConnectionPoint = connectionPoint;
        this.m_aEventSinkHelpers = new ArrayList();
    }

    public event _ITelDSTDataFlowEvents_EventEventHandler Event
    {
        
      add
        {
            _ITelDSTDataFlowEvents_SinkHelper
            sinkHelper; int cookie;
            lock(this) {
                // The connection point is null before the first add and after the last remove, so
                // it is found again on demand.
                if (this.m_ConnectionPoint == null) {
                    this.Init();
                }
                sinkHelper = new
                _ITelDSTDataFlowEvents_SinkHelper();
                cookie = 0;
                // Every subscriber gets its own sink and cookie. The cookie is kept on the sink
                // because Unadvise needs it on removal.
                this.m_ConnectionPoint.Advise(sinkHelper, out cookie);
                sinkHelper.m_dwCookie = cookie;
                sinkHelper.m_EventDelegate = value;
                this.m_aEventSinkHelpers.Add(sinkHelper);
            }
        }
      remove
        {
            lock(this) {
                // The list is null in those same states, and remove then does nothing.
                if (this.m_aEventSinkHelpers != null) {
                    int sinkCount = this.m_aEventSinkHelpers.Count;
                    for (int i = 0; i < sinkCount; i++)
                    {
                          
                        _ITelDSTDataFlowEvents_SinkHelper
                        sinkHelper = (_ITelDSTDataFlowEvents_SinkHelper)this.m_aEventSinkHelpers[i];
                        // Subscribers are matched by delegate equality, and only the first match
                        // is removed. A handler added twice needs two removes.
                        if (sinkHelper.m_EventDelegate != null &&
                            sinkHelper.m_EventDelegate.Equals(value))
                        {
                            this.m_aEventSinkHelpers.RemoveAt(i);
                            this.m_ConnectionPoint.Unadvise(
                                sinkHelper.m_dwCookie);
                            // sinkCount is taken before RemoveAt, so sinkCount <= 1 means the last
                            // subscriber just left. The connection point is then released and both
                            // fields are nulled, so the next add calls Init again.
                            if (sinkCount <= 1)
                            {
                                Marshal.ReleaseComObject(this.m_ConnectionPoint);
                                this.m_ConnectionPoint = null;
                                this.m_aEventSinkHelpers = null;
                            }

                            // Stop here because RemoveAt has shifted the list and sinkCount is no longer
                            // its count.
                            break;
                        }
                    }
                }
            }
        }
    }

    public _ITelDSTDataFlowEvents_EventProvider(object container)
    {
        // A weak reference, so this provider does not keep the source object alive.
        this.m_wkConnectionPointContainer = new WeakReference((IConnectionPointContainer)container,
            false);
    }
    //
    // Summary:
    //     Performs application-defined tasks associated with
    //     freeing, releasing, or resetting unmanaged resources.
    public void Dispose()
    {
        this.Finalize();
        // Finalize has already run above, so the collector must not run it again.
        GC.SuppressFinalize(this);
    }
}
}
