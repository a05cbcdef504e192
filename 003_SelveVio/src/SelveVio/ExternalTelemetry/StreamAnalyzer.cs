/*
 * Splits an incoming byte stream into commands for one Car. Binary sample frames are copied into
 * the matching SampleGroup buffer and announced through DataReceived, and JSON DCP configuration
 * text is passed to the car. IncomingBuffer, IncomingLength and IncomingText hold input between
 * calls, and Reset clears the length and text.
 */
using System;
using System.Buffers.Binary;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Ixdalin.Types.DCP;
using SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry;

internal partial class StreamAnalyzer(Car car) : IStreamAnalyzer
{
    private byte[] IncomingBuffer = new byte[4096];
    private string IncomingText = string.Empty;
    private Car Car = car;
    private int IncomingLength = 0;

    public event EventHandler<DataReceivedEventArgs>? DataReceived;

    public void Dispose()
    {
        GC.SuppressFinalize(this);
    }

    public void Reset()
    {
        IncomingLength = 0;
        IncomingText = string.Empty;
    }

    /// <summary>
    /// Handles one frame: a 6-byte header with the group number at bytes 2–3 and the size at 4–5,
    /// then the payload, an end mark and 0x0A. Returns false when more bytes are needed or the
    /// header is rejected, and true once the frame is consumed. data is advanced past whatever was
    /// consumed.
    /// </summary>
    private bool CmdBinaryData(ref Span<byte> data)
    {
        // minimum header size is 6
        if (data.Length < 6)
            return false;
        ushort number = MemoryMarshal.AsRef<ushort>(data[2..]);
        ushort size = MemoryMarshal.AsRef<ushort>(data[4..]);

        // get Datasize by groupId
        if (!Car.DcpGeneric.TryGetSampleGroup(number, out var sampleGroup) || sampleGroup.Size != size)
        {
            // An unknown group or a wrong size is logged, then only two bytes are skipped.
            if (sampleGroup is null)
                Logging.Write($"{Car.Name} -  SampleGroup #{number} not found.", ConsoleColor.Red, true);
            else if (sampleGroup.Size != size)
                Logging.Write($"{Car.Name} -  SampleGroup #{number} size mismatch: {sampleGroup.Size} Bytes expected, but {size} received", ConsoleColor.Red, true);

            // skip to next command
            data = data[2..];
            return false;
        }

        // Header, payload and both end bytes must be present, e.g. size 12 needs 20 bytes. The
        // earlier size check makes the payload fit Data.
        if (data.Length < 8 + size)
            return false;

        byte endMark = data[6 + size];
        if ((endMark == 0xfe || endMark == 0xfd) && data[6 + size + 1] == 0x0a)
        {
            data.Slice(6, size).CopyTo(sampleGroup.Data.AsSpan());
            // The 0xFE mark with a big-endian config also passes the payload to
            // CopyAndSwapByteOrder before the event.
            if (endMark == 0xfe && Car.DcpGeneric.ByteOrder == DcpConfigEx.eByteOrder.BigEndian)
                CopyAndSwapByteOrder(sampleGroup, data.Slice(6, size));
            RaiseDataReceived(sampleGroup);
        }
        else
            Logging.Write($"{Car.Name} -  SampleGroup #{number} end mark 0xFE 0X0A missing", ConsoleColor.Red, true);
        // The frame is consumed even when its end mark is wrong.
        data = data[(8 + size)..];

        return true;
    }

    private void CmdSetDcpConfig(ReadOnlySpan<char> commandData)
    {
        byte[] buffer = new byte[Encoding.UTF8.GetByteCount(commandData)];
        Encoding.UTF8.GetBytes(commandData, buffer);
        Car.SetDcpConfigData(eDcpConfigType.JsonDcpConfig, buffer);
    }

    internal void RaiseDataReceived(SampleGroup sampleGroup)
        => DataReceived?.Invoke(this, sampleGroup);

    /// <summary>
    /// For types up to Intel_Word, reads a big-endian value of bitCount bits and writes it
    /// little-endian, so 16-bit bytes 12 34 become 34 12. Other bit counts write nothing.
    /// </summary>
    internal static void CopyAndSwapByteOrder(Span<byte> srcData, Span<byte> destSpan, DarabDataType dataType, int bitCount)
    {
        if (dataType <= DarabDataType.Intel_Word)
        {
            switch (bitCount)
            {
                case 8:
                    if (!srcData.IsEmpty && !destSpan.IsEmpty)
                        destSpan[0] = srcData[0];
                    break;

                case 16:
                    BinaryPrimitives.WriteUInt16LittleEndian(destSpan, BinaryPrimitives.ReadUInt16BigEndian(srcData));
                    break;

                case 32:
                    BinaryPrimitives.WriteUInt32LittleEndian(destSpan, BinaryPrimitives.ReadUInt32BigEndian(srcData));
                    break;

                case 64:
                    BinaryPrimitives.WriteUInt64LittleEndian(destSpan, BinaryPrimitives.ReadUInt64BigEndian(srcData));
                    break;
            }
        }
    }
}
