/*
 * Collects incoming stream bytes in a 512-byte buffer and passes them one at a time to
 * AppendByteImpl, which works with the running Crc and the iData position. When AppendByteImpl
 * rejects a byte, AppendByte resynchronises by replaying the buffered bytes from later and later
 * start offsets. DataReceived and Restart are the events the owner subscribes to, and Dispose
 * detaches them.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Xml.Serialization;
using static System.Threading.Timeout;

namespace SelveVio.Telemetry
{
    partial class StreamAnalyzer : IStreamAnalyzer 
    {
        private const ushort CRC_STARTWERT = 0xffff;

        private CarImpl CarImpl;
        private DateTime StartTimeUtc;
        private byte[] Buffer = new byte[512];
        private int iData = 0;
        private ushort Crc;
        private bool DcpLoaded { get; set; }
        private uint dwRealTimeStamp = uint.MaxValue;
        private DateTime FirstByteDateTimeUtc;
        private ushort ProjectKey => CarImpl.ProjectKey;
  

        internal event EventHandler? Restart;
        internal event EventHandler<DataReceivedEventArgs> DataReceived;

        public StreamAnalyzer(CarImpl carImpl)
        {
            CarImpl = carImpl;
            StartTimeUtc = DateTime.UtcNow;
        }

        public void Dispose()
        {
            DataReceived = null;
            Restart = null;
            Buffer = null;
        }

        bool bUseCRC => true;
        /// <summary>
        /// Header bytes are read at fixed offsets 3, 4 and 5 of the bytes collected so far.
        /// </summary>
        private byte LenBlock => Buffer[3];
        private byte LenMTabHi => Buffer[4];
        private byte MTabLoIndex => Buffer[5];

        void IStreamAnalyzer.Reset() { }


        public void AppendBytes(Span<byte> bytes)
        {
            for (int i = 0; i < bytes.Length; i++)
                AppendByte(bytes[i]);
        }

        public void AppendByte(byte Byte)
        {
            if (AppendByteImpl(Byte))
                return;

            int iStart = 1;
            // Keep the count and a copy of the bytes before iData is cleared, because replaying
            // refills the same Buffer from its start.
            int iCount = iData;
            Span<byte> replay = stackalloc byte[iCount];
            Buffer.AsSpan(0, iCount).CopyTo(replay);
            iData = 0;
            Crc = CRC_STARTWERT;

            // Each rejection drops one more leading byte. With five buffered bytes, a replay that
            // fails at index 3 clears the state and sets iStart to 2, and the loop's i++ then
            // resumes at index 2.
            for (int i = iStart; i < iCount; i++)
            {
                if (!AppendByteImpl(replay[i]))
                {
                    iData = 0;
                    Crc = CRC_STARTWERT;
                    iStart++;
                    i = iStart - 1;
                }
            }
        }
    }
}
