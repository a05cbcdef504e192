// Stand-in for a TELLEZA data logger (a device that can't be had here): sends its DLS logging
// stream as UDP chunks to 127.0.0.1:port. A chunk is a revision 2 ChunkHeader followed by simple
// frames (kind 0, size, block) or one partitioned frame (kind 1, part of a larger block); all
// numbers big-endian. A block is a V1 block header (id, count) with records that start with a
// 32-bit time stamp, or an embedded block (id 255, type, size), type 1 carrying the DCP config.
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace Stubs
{
    public sealed class DlsLoggerStandIn : IDisposable
    {
        private readonly UdpClient Udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
        private readonly IPEndPoint Target;
        private uint NextBlockIdent = 1;
        public ulong DcpIdent;
        public byte StreamIdent = 1, Method = 0;
        public ushort Outing = 1, Lap = 1, AbsoluteLap = 1, Fragment;
        public uint LapTriggerTime, TimeStamp;
        /// <summary>Where the chunks go instead of UDP (e.g. a cloud link's TELLEZAStreamData).</summary>
        public Action<byte[]> Output;

        public DlsLoggerStandIn(int port, ulong dcpIdent)
        {
            Target = new IPEndPoint(IPAddress.Loopback, port);
            DcpIdent = dcpIdent;
        }

        /// <summary>V1 block: id (PID block number + 1), record count, records.</summary>
        public static byte[] Block(byte blockId, params byte[][] records) => new byte[] { blockId, (byte)records.Length }.Concat(records.SelectMany(r => r)).ToArray();

        /// <summary>Embedded block 255: type, payload size, payload.</summary>
        public static byte[] Embedded(byte type, byte[] payload)
        {
            var b = new byte[4 + payload.Length];
            b[0] = 255; b[1] = type;
            BinaryPrimitives.WriteUInt16BigEndian(b.AsSpan(2), (ushort)payload.Length);
            payload.CopyTo(b, 4);
            return b;
        }

        private byte[] Chunk(Action<BinaryWriter> frames)
        {
            var ms = new MemoryStream();
            var w = new BinaryWriter(ms);
            w.Write((byte)2); w.Write((byte)0); w.Write(StreamIdent); w.Write(Method);
            w.Write((ushort)0); // ChunkSize, patched below
            w.Write(BinaryPrimitives.ReverseEndianness(DcpIdent));
            w.Write(BinaryPrimitives.ReverseEndianness(LapTriggerTime));
            w.Write(BinaryPrimitives.ReverseEndianness(TimeStamp));
            foreach (var v in new[] { Outing, Lap, Fragment++, AbsoluteLap })
                w.Write(BinaryPrimitives.ReverseEndianness(v));
            frames(w);
            var chunk = ms.ToArray();
            BinaryPrimitives.WriteUInt16BigEndian(chunk.AsSpan(4), (ushort)chunk.Length);
            return chunk;
        }

        private void Send(byte[] chunk)
        {
            if (Output != null) Output(chunk);
            else Udp.Send(chunk, chunk.Length, Target);
        }

        /// <summary>One chunk holding each block in its own simple frame.</summary>
        public void SendSimple(params byte[][] blocks) => Send(Chunk(w =>
        {
            foreach (var b in blocks)
            {
                w.Write((byte)0);
                w.Write(BinaryPrimitives.ReverseEndianness((ushort)b.Length));
                w.Write(b);
            }
        }));

        /// <summary>
        /// Splits the block into parts of partSize bytes, one chunk per part, sent in the given
        /// order of part indexes (default: in order); a part left out of the order is lost.
        /// </summary>
        public void SendPartitioned(byte[] block, int partSize, IEnumerable<int> order = null)
        {
            uint ident = NextBlockIdent++;
            int count = (block.Length + partSize - 1) / partSize;
            foreach (int i in order ?? Enumerable.Range(0, count))
            {
                int offset = i * partSize, size = Math.Min(partSize, block.Length - offset);
                Send(Chunk(w =>
                {
                    w.Write((byte)1);
                    w.Write(BinaryPrimitives.ReverseEndianness(ident));
                    w.Write(BinaryPrimitives.ReverseEndianness((uint)block.Length));
                    w.Write(BinaryPrimitives.ReverseEndianness((ushort)count));
                    w.Write(BinaryPrimitives.ReverseEndianness((ushort)i));
                    w.Write(BinaryPrimitives.ReverseEndianness((uint)offset));
                    w.Write(BinaryPrimitives.ReverseEndianness((ushort)size));
                    w.Write(block, offset, size);
                }));
            }
        }

        /// <summary>The DCP config as embedded block type 1, in 1024-byte parts.</summary>
        public void SendDcp(byte[] dcpConfig) => SendPartitioned(Embedded(1, dcpConfig), 1024);

        public void Dispose() => Udp.Dispose();
    }
}
