using System;

namespace SelveVio.Telemetry
{
    partial class DataReceivedEventArgs
    {
        /// <summary>
        /// A frame: header (DCP ident, lengths, lo-speed block index, time stamp), hi-speed block data, lo-speed block data.
        /// </summary>
        public ReadOnlySpan<byte> Header => Buffer.AsSpan(0, HeaderLen);
        public ReadOnlySpan<byte> HiData => Buffer.AsSpan(HeaderLen, HiLen);
        public ReadOnlySpan<byte> LoData => Buffer.AsSpan(HeaderLen + HiLen, LoLen);
    }
}
