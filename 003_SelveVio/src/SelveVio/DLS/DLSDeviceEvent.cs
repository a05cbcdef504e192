/*
 * A plain COM-visible record of one device event, holding application, facility and event
 * identifiers, names, text, severity, timestamp and duration. Its string properties start empty
 * rather than null.
 */
using System.Runtime.InteropServices;


namespace SelveVio.DLS
{
	[ComVisible(true)]
	[ClassInterface(ClassInterfaceType.None)]
	[ComDefaultInterface(typeof(DeviceEvent))]
	[Guid("2F49B3EF-6E4C-49A3-9ADC-6B32A97924BA")]
	public class DLSDeviceEvent : DeviceEvent
	{
		/// <inheritdoc/>
		public ushort AppPID { get; set; }

		/// <inheritdoc/>
		public byte Facility { get; set; }

		/// <inheritdoc/>
		public uint EventID { get; set; }

		public string ApplicationName { get; set; } = string.Empty;

		public string EventName { get; set; } = string.Empty;

		public string EventText { get; set; } = string.Empty;

		public DeviceEventSeverity Severity { get; set; }

		public uint TimeStamp { get; set; }

		public uint Duration { get; set; }
	}
}
