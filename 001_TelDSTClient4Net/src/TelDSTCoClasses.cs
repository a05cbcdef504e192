/*
 * Declares the COM coclass interfaces of the TelDST data-flow and channel objects, the hidden
 * event interface they share, ITelDSTDataFlow4 and the event-code enum. Each [ComImport] coclass
 * interface pairs the IID of a default interface with a CoClass type, so C# "new" on the interface
 * creates the named class. The data-flow coclasses also derive from _ITelDSTDataFlowEvents_Event,
 * so a handler added to Event on any version is wired through the event provider to the COM
 * connection point. TelDSTDataFlow10 has no ComImport or CoClass, so "new" cannot be used on it
 * and it serves only as the interface its class implements.
 */
namespace TelDSTClient4.Net
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Coclass interfaces: each carries the IID of its default interface, so "new X()" creates XClass.
    /// </summary>
    [ComImport, Guid("059092A7-15AD-4D35-8E96-E63BE476E109"), CoClass(typeof(TelDSTChanInfosClass))]
    public interface TelDSTChanInfos : ITelDSTChanInfos { }
    /// <summary>
    /// The channel-info and on-board-event coclasses do not take the event interface; only the
    /// data-flow versions expose Event.
    /// </summary>
    [ComImport, Guid("C1EE7542-42B7-4A6A-813F-6965D90445D0"), CoClass(typeof(TelDSTOnBoardEventsClass))]
    public interface TelDSTOnBoardEvents : ITelDSTOnBoardEvents { }
    /// <summary>
    /// Every data-flow version from here on adds _ITelDSTDataFlowEvents_Event, so subscribing works
    /// the same way whichever version a caller holds.
    /// </summary>
    [ComImport, Guid("37EB7ACA-5866-4368-9558-ECCF13BEEC09"), CoClass(typeof(TelDSTDataFlowClass))]
    public interface TelDSTDataFlow : ITelDSTDataFlow, _ITelDSTDataFlowEvents_Event { }
    [ComImport, Guid("521E9C12-5547-4488-900D-915D70568F83"), CoClass(typeof(TelDSTDataFlow5Class))]
    public interface TelDSTDataFlow5 : ITelDSTDataFlow5, _ITelDSTDataFlowEvents_Event { }
    [ComImport, Guid("BC2C1515-1F85-4BEE-A725-623608C1E696"), CoClass(typeof(TelDSTDataFlow6Class))]
    public interface TelDSTDataFlow6 : ITelDSTDataFlow6, _ITelDSTDataFlowEvents_Event { }
    [ComImport, Guid("72E9E53A-71BA-4CF4-9A11-0287090A006C"), CoClass(typeof(TelDSTDataFlow7Class))]
    public interface TelDSTDataFlow7 : ITelDSTDataFlow7, _ITelDSTDataFlowEvents_Event { }
    [ComImport, Guid("9411D9AF-E2BC-4FED-8872-089F358AD300"), CoClass(typeof(TelDSTDataFlow8Class))]
    public interface TelDSTDataFlow8 : ITelDSTDataFlow8, _ITelDSTDataFlowEvents_Event { }
    [ComImport, Guid("D5C3F0E7-0F5B-4CBB-B335-835B5E2DA26C"), CoClass(typeof(TelDSTDataFlow9Class))]
    public interface TelDSTDataFlow9 : ITelDSTDataFlow9, _ITelDSTDataFlowEvents_Event { }
    /// <summary>
    /// Its class is the managed stand-in of the acquisition server (stubs/TelDST), not a COM class.
    /// </summary>
    public interface TelDSTDataFlow10 : ITelDSTDataFlow10, _ITelDSTDataFlowEvents_Event { }
    /// <summary>
    /// There is one channel coclass per channel interface version, and none of them carry an event
    /// side.
    /// </summary>
    [ComImport, Guid("CF19CB65-81BE-438D-8274-2368B42A938E"), CoClass(typeof(TelDSTChannelClass))]
    public interface TelDSTChannel : ITelDSTChannel { }
    [ComImport, Guid("1A616C29-8DEB-4DC4-9687-706B8227E73D"), CoClass(typeof(TelDSTChannel2Class))]
    public interface TelDSTChannel2 : ITelDSTChannel2 { }
    [ComImport, Guid("749CA816-B383-4596-A56C-A4BAF1264560"), CoClass(typeof(TelDSTChannel3Class))]
    public interface TelDSTChannel3 : ITelDSTChannel3 { }
    [ComImport, Guid("096EC278-630B-438F-9EF1-7A9C9C84B95D"), CoClass(typeof(TelDSTChannel4Class))]
    public interface TelDSTChannel4 : ITelDSTChannel4 { }
    [ComImport, Guid("FF113F0A-23B0-41C0-8E2F-10B7E63DC253"), CoClass(typeof(TelDSTChannel5Class))]
    public interface TelDSTChannel5 : ITelDSTChannel5 { }
    [ComImport, Guid("D7D45175-AEFA-4ADE-849D-7C8F25857396"), CoClass(typeof(TelDSTChannel6Class))]
    public interface TelDSTChannel6 : ITelDSTChannel6 { }

    /// <summary>
    /// Event side of the coclasses; the runtime routes add/remove through the provider's connection point.
    /// </summary>
    [ComEventInterface(typeof(_ITelDSTDataFlowEvents), typeof(_ITelDSTDataFlowEvents_EventProvider)), TypeLibType(TypeLibTypeFlags.FHidden), ComVisible(false)]
    public interface _ITelDSTDataFlowEvents_Event
    {
        /// <summary>
        /// Adding or removing a handler goes through _ITelDSTDataFlowEvents_EventProvider, named in
        /// ComEventInterface; its Finalize unadvises the sinks again.
        /// </summary>
        event _ITelDSTDataFlowEvents_EventEventHandler Event;
    }

    /// <summary>
    /// FDual with FDispatchable makes the interface callable through both the vtable and IDispatch;
    /// it adds no members to ITelDSTDataFlow.
    /// </summary>
    [ComImport, Guid("1E3D575B-56AF-4236-8800-3DE23D1C5459"), TypeLibType(TypeLibTypeFlags.FDual | TypeLibTypeFlags.FDispatchable)]
    public interface ITelDSTDataFlow4 : ITelDSTDataFlow { }

    /// <summary>
    /// Event codes of _ITelDSTDataFlowEvents.Event (nEventCode).
    /// </summary>
    public enum eEventType
    {
        /// <summary>
        /// Value 1 is the only code named here, so a handler that receives any other nEventCode has
        /// no named case for it.
        /// </summary>
        ET_LAP_TRIGGERED = 1,
    }
}
