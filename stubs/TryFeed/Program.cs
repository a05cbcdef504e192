// Feeds a try of the web UI: an external telemetry (ExT) device on 127.0.0.1 sending to the given port (the
// "Listen on Port" of an External Telemetry stream added in /configure), 50 samples/s, a new lap every 20 s.
// Usage: dotnet run --project stubs/TryFeed -- <port> [seconds, default 120]
using Stubs;

int port = int.Parse(args[0]), seconds = args.Length > 1 ? int.Parse(args[1]) : 120;
using var sender = new ExtSender(port, tcp: false);
sender.SendDcpConfig("{\"RecordingControl\":{\"LapNo\":\"lap\"},\"SampleGroups\":[{\"Id\":0,\"Timestamp\":{\"Type\":\"UInt32\",\"Resolution\":1000},\"Channels\":[{\"Name\":\"speed\",\"Type\":\"UInt16\"},{\"Name\":\"lap\",\"Type\":\"UInt16\"}]}],\"CompuMethods\":[],\"VTabs\":[],\"ChannelGroups\":[]}");
for (uint i = 0; i < seconds * 50; i++)
{
    var speed = (ushort)(150 + 100 * Math.Sin(i / 100.0));
    sender.SendSampleGroup(0, [.. BitConverter.GetBytes(i * 20), .. BitConverter.GetBytes(speed), .. BitConverter.GetBytes((ushort)(1 + i / 1000))]);
    Thread.Sleep(20);
}
