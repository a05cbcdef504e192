using System;
using System.Text;
using Ixdalin.Tools;

namespace SelveVio.ExternalTelemetry;

/// <summary>
/// Stream of commands, each starting with two ASCII bytes: "DC" + compact UTF-8 JSON DCP config +
/// '\n'; "SG" + binary sample group (see CmdBinaryData). Bytes that start no known command, and
/// sample groups before the first DCP config, are skipped.
/// </summary>
internal partial class StreamAnalyzer
{
    internal static ReadOnlySpan<byte> CmdDcpConfig => "DC"u8;
    internal static ReadOnlySpan<byte> CmdSampleGroup => "SG"u8;

    public void AppendBytes(Span<byte> bytes)
    {
        if (IncomingLength + bytes.Length > IncomingBuffer.Length)
            Array.Resize(ref IncomingBuffer, Math.Max(IncomingBuffer.Length * 2, IncomingLength + bytes.Length));
        bytes.CopyTo(IncomingBuffer.AsSpan(IncomingLength));
        IncomingLength += bytes.Length;

        Span<byte> data = IncomingBuffer.AsSpan(0, IncomingLength);
        while (data.Length >= 2)
        {
            if (data.StartsWith(CmdDcpConfig))
            {
                int end = data.IndexOf((byte)'\n');
                if (end < 0)
                    break; // wait for the rest of the text
                IncomingText = Encoding.UTF8.GetString(data[2..end]);
                CmdSetDcpConfig(IncomingText);
                data = data[(end + 1)..];
            }
            else if (data.StartsWith(CmdSampleGroup) && Car.DcpGeneric != null)
            {
                int length = data.Length;
                // false with nothing consumed: the packet is not complete yet
                if (!CmdBinaryData(ref data) && data.Length == length)
                    break;
            }
            else
                data = data[1..];
        }
        data.CopyTo(IncomingBuffer);
        IncomingLength = data.Length;
    }

    /// <summary>
    /// Copies the timestamp and every channel of a big-endian packet into the group's buffer in host
    /// order.
    /// </summary>
    internal static void CopyAndSwapByteOrder(SampleGroup sampleGroup, Span<byte> srcData)
    {
        var t = sampleGroup.Timestamp.Type.ToDarabType();
        int offset = (int)sampleGroup.Timestamp.RecordingOffset;
        CopyAndSwapByteOrder(srcData[offset..], sampleGroup.Data.AsSpan(offset), t.Type, (int)t.Bits);
        foreach (var channel in sampleGroup.Channels)
        {
            t = channel.Type.ToDarabType();
            offset = (int)channel.RecordingOffset;
            CopyAndSwapByteOrder(srcData[offset..], sampleGroup.Data.AsSpan(offset), t.Type, (int)t.Bits);
        }
    }
}
