namespace SelveVio.Telemetry;

public static class TelemetryExtensions
{
    public static StreamType ToStreamType(this string text)
    {
        if (text == null)
        {
            // A null address falls back to the native stream.
            return StreamType.IxdalinDataStream;
        }
        if (string.Compare(text, 0, "udp://", 0, 6, ignoreCase: true) == 0)
        {
            return StreamType.UDPProxy;
        }

        return StreamType.IxdalinDataStream;
    }
}
