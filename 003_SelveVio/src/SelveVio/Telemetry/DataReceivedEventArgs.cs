/*
 * Event payload for one received record: a private 512-byte copy of its raw bytes, plus timing,
 * index, length and CRC fields that the raising code fills in.
 */
using System;

namespace SelveVio.Telemetry
{
    partial class DataReceivedEventArgs : EventArgs
    {
        private byte[] Buffer = new byte[512];
        public DateTime DateTimeUtc;
        public uint Timestamp;
        public byte LoIndex;
        public int RawDataLen;
        public int HeaderLen, HiLen, LoLen;
        public ushort CRC;

        public bool IsDummy => Header.Length == 0;
        internal void SetRawData(ReadOnlySpan<byte> rawData)
        {
            // Span.CopyTo throws ArgumentException if rawData is longer than the 512-byte buffer;
            // RawDataLen marks how much of the buffer is valid.
            rawData.CopyTo(Buffer);
            RawDataLen = rawData.Length;
        }
    }
}
