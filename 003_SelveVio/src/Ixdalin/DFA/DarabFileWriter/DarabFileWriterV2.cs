/*
 * Builds a Darab file in one pass. A PREFACE is written at offset 0 to hold the header space, the
 * sections are appended behind it, and Close writes the PREFACE again with the final offsets.
 * Reserve hands out space with Preface.Comment.Offset as a moving end-of-data cursor, shared by
 * the writer and all channels. As a result, the comment index ends up at the end of the data with
 * zero length. The expected order is Initialize, then SetProtection and timeline and channel setup
 * (or InitializeFromDcp), then Create, the appends and Close. Dispose without Close deletes the
 * file.
 */
using Ixdalin.DFA.DarabFile;
using Ixdalin.Types.DCP;
using System;
using System.Collections.Generic;
using System.Linq;

namespace Ixdalin.DFA.DarabFileWriter
{
    public class DarabFileWriterV2 : IDarabFileWriter
    {
        internal Ixdalin.Types.DCP.DcpConfig Dcp { get; } = new Ixdalin.Types.DCP.DcpConfig();
        internal PREFACE Preface { get; } = new PREFACE();

        /// <summary>
        /// Written as a 512-byte ECU header section during Create.
        /// </summary>
        byte[] EcuHeader = new byte[512];
        byte[] StatusBlockData = new byte[0];
        /// <summary>
        /// Written as the signature section during Create, whether or not SetProtection filled it.
        /// </summary>
        readonly byte[] SignatureData = new byte[SignatureStruct.StructSize];

        string FilePath;
        System.IO.Stream Stream;

        /// <summary>
        /// Timelines are keyed by PID block id and Channels by channel id. Time channels are in
        /// Channels as well, because the timeline constructors create them through CreateChannel.
        /// </summary>
        internal Dictionary<uint, DarabFileWriterTimeline> Timelines = new Dictionary<uint, DarabFileWriterTimeline>();
        internal Dictionary<uint, DarabFileWriterChannel> Channels = new Dictionary<uint, DarabFileWriterChannel>();

        public DarabFileWriterV2()
        {
        }
        /// <summary>
        /// Only a stream that is still open, meaning Close has not run, is closed here, and its
        /// file is deleted.
        /// </summary>
        public void Dispose()
        {
            if (Stream != null)
            {
                Stream.Close();
                Stream.Dispose();
                Stream = null;
                System.IO.File.Delete(FilePath);
            }
        }

        public void SetProtection(string passwordHint, string password)
        {
            if (Stream != null)
                throw new InvalidOperationException("The password protection has to be set prior to calling Create()!");

            // Both values empty clears protection, and an empty hint with a password throws.
            // Otherwise the signature is encoded into SignatureData and the flag is set.
            if (string.IsNullOrEmpty(passwordHint) && string.IsNullOrEmpty(password))
            {
                Preface.IsPasswordProtected = false;
                return;
            }
            else if (string.IsNullOrEmpty(passwordHint))
                throw new ArgumentException("The password hint is not allowed to be empty!");

            Signature signature = new(SignatureData, false);
            signature.PasswordHint = passwordHint;
            signature.Password = password;
            signature.Encode();

            Preface.IsPasswordProtected = true;
        }

        public void Initialize()
        {
            Preface.Intro = "Darab v1.00.000";
            Preface.Version = PREFACE.PREFACE_VERSION_CURRENT;
            Preface.FileVersion = PREFACE.FILE_V09;
            Preface.UseCompression = true;
            Preface.MemoryVersion = MemoryVersion.MEMORY_4MB_READER;
            Preface.MuxSets = 0;
            Preface.bMuxChannels = true;

            Dcp.ToolInfo.Name = "Ixdalin.DFA";
        }

        /// <summary>
        /// Builds a timeline for each PID block of the loaded DCP first, then channels, since each
        /// channel looks up its block's timeline.
        /// </summary>
        internal void InitializeFromDcp()
        {
            foreach (var pidBlockDef in Dcp.PIDBlockDefinitions)
            {
                string timeChannelName = $"Time-{pidBlockDef.Id + 1}";
                // The time channel of each PID block is found by its name Time-{id+1}. If none
                // exists, the timeline creates one from the block's timestamp resolution.
                sChannelDefinition chDef = Dcp.Channels.FirstOrDefault(c => (c.RecordingPidBlockNr == pidBlockDef.Id) && (c.Name == timeChannelName));
                sDCPBlockDefinition dcpBlockDef = Dcp.DCPBlockDefinitions.find(pidBlockDef.DcpBlockId);

                DarabFileWriterDiscreteTimeline tl = chDef != null
                    ? new DarabFileWriterDiscreteTimeline(this, pidBlockDef, dcpBlockDef, chDef)
                    : new DarabFileWriterDiscreteTimeline(this, pidBlockDef, dcpBlockDef, DarabDataType.Unsigned, 32);
                Timelines[pidBlockDef.Id] = tl;
            }

            foreach (var chDef in Dcp.Channels)
            {
                // Skips the time channel of its own block, because the timeline constructor has
                // already created a writer channel for it.
                if (chDef.Name.StartsWith("Time-"))
                    if (chDef.Name == $"Time-{chDef.RecordingPidBlockNr + 1}")
                        continue;

                // Throws KeyNotFoundException when a channel names a PID block that has no
                // definition.
                var timeline = Timelines[chDef.RecordingPidBlockNr] as IDarabFileWriterTimeline;

                CreateChannel(chDef, timeline);
            }
        }

        /// <summary>
        /// Requires all timelines and channels to exist, because MuxSets and the page buffers are
        /// set up here.
        /// </summary>
        public void Create(string filePath)
        {
            Preface.MuxSets = (ushort)Timelines.Count;

            FilePath = filePath;
            Stream = new System.IO.FileStream(filePath, System.IO.FileMode.Create, System.IO.FileAccess.ReadWrite, System.IO.FileShare.None);
            lock (Stream)
            {
                // This first write only holds the header space; data starts right after it. The
                // header written by Close must therefore not be longer, or it would overwrite the
                // first section.
                Preface.Write(Stream);

                // Starts the allocation cursor at the end of the header.
                Preface.Comment = new FileIndex(Stream.Position, 0);
                Append(ref Preface.Signature, SignatureData);
                Append(ref Preface.EcuHeader, EcuHeader);
                if (StatusBlockData != null)
                    Append(ref Preface.StatusBlockData, StatusBlockData);
            }

            foreach (var timeline in Timelines.Values)
                timeline.Begin();

            foreach (var channel in Channels.Values)
                channel.Begin();
        }
        /// <summary>
        /// Flushes every channel (time channels are in Channels too), appends the DCP at
        /// ChannelInfo and rewrites the PREFACE with the final offsets.
        /// </summary>
        public void Close()
        {
            // Each channel flushes its last page and writes its page dictionary before the DCP is
            // serialized, so the DCP records the final sample counts and offsets.
            foreach (var channel in Channels.Values)
                channel.End();

            using (var ms = new System.IO.MemoryStream())
            {
                using (var writer = new AttributeSerializer.Writer(ms))
                    writer.Serialize(Dcp);
                Append(ref Preface.ChannelInfo, ms.ToArray());
            }

            // Writes the header a second time, now with every section index and the final cursor
            // in Comment.
            Preface.Write(Stream);
            Stream.Close();
            Stream = null;
        }

        internal ulong Reserve(ulong length)
        {
            return (ulong)Reserve((long)length);
        }

        /// <summary>
        /// Returns the current end of data and advances it; e.g. a cursor at 4096 reserving 100
        /// returns 4096 and moves to 4196. It needs the stream from Create, since it locks on it.
        /// </summary>
        internal long Reserve(long length)
        {
            lock (Stream)
            {
                long result = Preface.Comment.Offset;
                Preface.Comment.Offset += length;
                return result;
            }
        }

        /// <summary>
        /// Any exception while writing is turned into a return value of false.
        /// </summary>
        internal bool Write(long fileOffset, ReadOnlySpan<byte> data)
        {
            try
            {
                Stream.LockedWrite(data, fileOffset);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Sets the index to the reserved place and length, then writes the data there.
        /// </summary>
        bool Append(ref FileIndex offsetLength, byte[] data)
        {
            offsetLength.Length = data.Length;
            offsetLength.Offset = Reserve(data.Length);
            return Write(offsetLength.Offset, data);
        }

        bool Append(ref FileIndex offsetLength, ReadOnlySpan<byte> data)
        {
            offsetLength.Length = data.Length;
            offsetLength.Offset = Reserve(data.Length);
            return Write(offsetLength.Offset, data);
        }

        /// <summary>
        /// Registers a new DCP block and PID block with the next free ids, then creates the
        /// timeline. Its time channel is created and added to the DCP as part of that.
        /// </summary>
        public IDarabFileWriterTimeline CreateDiscreteTimeline(DarabDataType dataType, uint bitCount, double resolution)
        {
            sDCPBlockDefinition dcpBlockDef = new ();
            dcpBlockDef.DcpBlockId = Dcp.DCPBlockDefinitions.NextId;
            Dcp.DCPBlockDefinitions.Add(dcpBlockDef);

            sPIDBlockDefinition pidBlockDef = new ();
            pidBlockDef.PidBlockNr = Dcp.PIDBlockDefinitions.NextId;
            pidBlockDef.DcpBlockId = dcpBlockDef.DcpBlockId;
            // Converts a period in seconds to ticks per second, e.g. 0.001 gives 1000. The cast
            // truncates toward zero; a period longer than one second keeps one tick per second.
            pidBlockDef.TimestampResolution = Math.Max(1u, (uint)(1.0 / resolution));
            Dcp.PIDBlockDefinitions.Add(pidBlockDef);

            DarabFileWriterDiscreteTimeline tl = new DarabFileWriterDiscreteTimeline(this, pidBlockDef, dcpBlockDef, dataType, bitCount);
            Timelines[pidBlockDef.Id] = tl;

            return tl;
        }

        public IDarabFileWriterChannel CreateChannel(sChannelDefinition channelDef, IDarabFileWriterTimeline timeline)
        {
            DarabFileWriterTimeline tl = timeline as DarabFileWriterTimeline;
            if (tl == null)
                throw new NotSupportedException("Unsupported timeline object!!");

            // An id of 0 marks a new definition: it gets the next channel id and the timeline's
            // PID block and is added to the DCP. Definitions that already have an id, such as
            // those from InitializeFromDcp, are not added again.
            if (channelDef.Id == 0)
            {
                channelDef.Id = Dcp.Channels.NextId;
                channelDef.RecordingPidBlockNr = tl.PIDBlockDef.Id;
                Dcp.Channels.Add(channelDef);
            }


            DarabFileWriterChannel ch = new DarabFileWriterChannel(this, channelDef, timeline);
            // A second channel with the same id replaces the first in the dictionary.
            Channels[channelDef.Id] = ch;

            return ch;
        }
    }
}
