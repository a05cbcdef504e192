/*
 * Reads and writes the fixed header at the start of a Darab file: an identifier, a version byte
 * carrying two flag bits, and the offsets and lengths of the file's sections. Files with a newer
 * preface also carry an extended block, whose fields are present according to the preface Version.
 * Read and Write both start at position 0, lock the stream for the whole pass and return the
 * position where the header ends. Read treats the ECU header offset as the end of the preface, so
 * fields at or past it count as absent even when Version claims them. After either pass, the
 * comment index is clipped to the stream length.
 */
using Ixdalin.Types.DCP;
using System;
using System.IO;

namespace Ixdalin.DFA.DarabFile
{
    class PREFACE
    {


        /// <summary>
        /// Read and written as a fixed run of 16 characters in the ANSI encoding.
        /// </summary>
        public string Intro;                                ///< identifier "Darab" and version number
        public uint gap1;                                   ///< 0x0000      
        public uint gap2;                                   ///< 0x0000

        public uint SamplesDeprecated;                      ///< (DEPRECATED) overall number of samples (NOT USED ANY LONGER)

        public ushort MuxSets;                              ///< number of multiplex sets

        internal const byte FILE_V04 = 0x04;
        internal const byte FILE_V09 = 0x09;
        internal const ushort PREFACE_VERSION_CURRENT = 17;

        /// <summary>
        /// FileVersion, UseCompression and IsPasswordProtected are views onto this one byte, so
        /// setting one of them keeps the other bits.
        /// </summary>
        public byte FileVersionData;                        ///< Bits 0-5 File version bit 6 Usage of compression bit 7 Password protection

        public byte FileVersion
        {
            // Masks off the two flag bits, giving a version from 0 to 63; e.g. 0xC9 reads as 9.
            get => (byte)(FileVersionData & 0x3f);
            // Keeps bits 6 and 7 and drops any bits of value above bit 5; e.g. setting 9 while the
            // byte is 0x80 gives 0x89.
            internal set => FileVersionData = (byte)((FileVersionData & 0xc0) | (value & 0x3f));
        }

        public bool IsPasswordProtected
        {
            get => (FileVersionData & 0x80) != 0;
            internal set
            {
                // Only bit 7 changes; 0x7f clears it and leaves the version and compression bits.
                if (value)
                    FileVersionData |= 0x80;
                else
                    FileVersionData &= 0x7f;
            }
        }

        public bool UseCompression
        {
            get => (FileVersionData & 0x40) != 0;
            internal set
            {
                // Only bit 6 changes; 0xbf clears it and leaves the version and password bits.
                if (value)
                    FileVersionData |= 0x40;
                else
                    FileVersionData &= 0xbf;
            }
        }
        public MemoryVersion MemoryVersion;                 ///< Memory configuration

        public FileIndex Comment;                           ///< optionally present comment on darab file

        public FileIndex EcuHeader;                         ///< offset to ECU configuration

        public FileIndex Signature;                         ///< offset of signature information (Password protection) - see above
        public FileIndex MuxInfo;                           ///< same, but with mux parts
        public FileIndex ChannelInfo;                       ///< multiplexer information section starts here 
        public FileIndex EmbeddedStore;                     ///< offset of optionally embedded channel data store, if present
        /// <summary>
        /// The preface version, which chooses the extended fields that Read and Write handle; Read
        /// may lower it through IsVersion.
        /// </summary>
        public ushort Version;                              ///< Since version 2
        /// <summary>
        /// Allocated with 32 entries, and Read and Write move exactly that many Int32 values
        /// whatever MuxSets says.
        /// </summary>
        public int[] MuxSamples;
        public int FirstLapIndex;                           ///< Since version 2 (DEPRECATED)
        public byte[] Projekt;                              ///< Since version 3
        public uint OutingNr;                               ///< Since version 4

        public bool bMuxChannels;                           ///< Version 5 - Multiplex handling in file (if true MuxedChannel must be written to file)

        public uint LapNr;                                  ///< Version 8 - Lap nr assigned to this data fragment
        public uint FragmentNr;                             ///< Version 8 - Ordering number for data fragments

        public DateTime RealTime;                           ///< Version 12 - Absolute time for this file fragment

        public uint UserOutingNr;                           ///< Version 13 - Outing number assigned to this data fragment
        public uint UserLapNr;                              ///< Version 13 - Lap nr assigned to this data fragment
        public bool EndOfRecordingSample;                   ///< Version 13 - set, if last sample is special

        public int CompressionPageSize;                     ///< Version 16 - length of pages (uncompressed)

        public uint TimeMasterId;                           ///< Version 17, device id
        public uint TimeMasterRecordingId;                  ///< version 17,recording id
        public uint TimeSlaveId;                            ///< version 17, device id

        public byte[] PrefaceObjectsData;                   ///< Version 9 - PREFACE_BLOCK_OBJECTS

        public FileIndex StatusBlockInfo;                   ///< Version 6 - Beginning of module status block info list

        public FileIndex StatusBlockData;                   ///< Version 6 - Beginning of module status block data

        public FileIndex DeviceEvents;                      ///< Version 14 - Start of event data

        public Timestamp FirstTimestamp;                    ///< Version 15 - First timestamp in file (after sync and before size limit)

        /// <summary>
        /// These defaults remain when a file is too old to carry the fields: 32768 bytes of page
        /// size, an invalid first timestamp, 32 mux counts and 3 project bytes.
        /// </summary>
        public PREFACE()
        {
            MuxSamples = new int[32];
            Projekt = new byte[3];
            FirstTimestamp = Timestamp.Invalid;
            CompressionPageSize = (32 * 1024);
        }

        /// <summary>
        /// A field block is read only when Version allows it and the reader has not yet reached the
        /// ECU header. When the header is reached, Version drops to the version before the block,
        /// so every later check fails as well. For example, with Version 17 and the ECU header
        /// right after the version 8 fields, IsVersion(9) sets Version to 8, and no field from 9 on
        /// is read.
        /// </summary>
        bool IsVersion(ushort version, BinaryReader reader)
        {
            if (Version < version)
                return false;

            if (EcuHeader.Offset <= reader.BaseStream.Position)
            {
                Version = (ushort)(version - 1);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Fills the fields from the start of the stream. When muxSamplesCorrection is set, the 32
        /// mux sample counts are skipped and MuxSamples keeps its current values.
        /// </summary>
        public long Read(Stream stream, bool muxSamplesCorrection)
        {
            lock (stream)
            {
                stream.Position = 0;
                using BinaryReader reader = new(stream, Constants.ANSIEncoding, true);
                reader.Read(out Intro, 16);
                reader.Read(out gap1);
                reader.Read(out gap2);
                reader.Read(out SamplesDeprecated);
                reader.Read(out MuxSets);

                reader.Read(out FileVersionData);
                byte memoryVersion;
                reader.Read(out memoryVersion);
                MemoryVersion = (MemoryVersion)memoryVersion;

                reader.Read(out Comment);
                reader.Read(out EcuHeader);
                reader.Read(out Signature);
                reader.Read(out MuxInfo);
                reader.Read(out ChannelInfo);
                reader.Read(out EmbeddedStore);

                // Files at file version 4 or older, or with an ECU header that follows the fixed
                // block at once, stop here and leave the extended fields at their defaults.
                if (FileVersion <= FILE_V04 || EcuHeader.Offset == stream.Position)
                    return stream.Position;

                reader.Read(out Version);
                if (muxSamplesCorrection)
                {
                    // Skips 32 × 4 = 128 bytes without decoding them.
                    reader.BaseStream.Position += MuxSamples.Length * sizeof(int);
                }
                else
                {
                    for (int i = 0; i < MuxSamples.Length; ++i)
                        MuxSamples[i] = reader.ReadInt32();
                }

                if (IsVersion(2, reader))
                    reader.Read(out FirstLapIndex);

                // Reads as many bytes as Projekt holds, which is 3 unless the array was replaced.
                if (IsVersion(3, reader))
                    Projekt = reader.ReadBytes(Projekt.Length);

                if (IsVersion(4, reader))
                    reader.Read(out OutingNr);

                if (IsVersion(5, reader))
                    reader.Read(out bMuxChannels);

                // Version 6 stores the status block indexes as 32-bit values, length before
                // offset; version 14 stores them again at 64 bits.
                if (IsVersion(6, reader))
                {
                    StatusBlockInfo.Length = reader.ReadInt32();
                    StatusBlockInfo.Offset = reader.ReadInt32();
                    StatusBlockData.Length = reader.ReadInt32();
                    StatusBlockData.Offset = reader.ReadInt32();
                }

                if (IsVersion(8, reader))
                {
                    reader.Read(out LapNr);
                    reader.Read(out FragmentNr);
                }

                if (IsVersion(9, reader))
                {
                    // The declared length is capped by the bytes left in the stream. For example,
                    // a value of 5000 with 1200 bytes remaining reads 1200 bytes.
                    int objectsLength = reader.ReadInt32();
                    long remaining = Math.Max(0L, stream.Length - stream.Position);
                    if (objectsLength > remaining)
                        objectsLength = (int)remaining;
                    PrefaceObjectsData = reader.ReadBytes(objectsLength);
                }

                // Stored as a Windows FILETIME; DateTime.FromFileTime returns it as local time.
                if (IsVersion(12, reader))
                    RealTime = DateTime.FromFileTime(reader.ReadInt64());

                if (IsVersion(13, reader))
                {
                    reader.Read(out UserOutingNr);
                    reader.Read(out UserLapNr);
                    reader.Read(out EndOfRecordingSample);
                }
                else
                {
                    // Before version 13 the user numbers are not stored, so they take the recorded
                    // outing and lap numbers.
                    UserOutingNr = OutingNr;
                    UserLapNr = LapNr;
                    EndOfRecordingSample = false;
                }

                // Version 14 stores every section index again, followed by 64-bit status block
                // values and the device event index.
                if (IsVersion(14, reader))
                {
                    FileIndex newComment = new();
                    reader.Read(out newComment, false);
                    // The repeated comment index is taken only when it does not point before the
                    // one in the fixed block. When it is rejected, the embedded store slot is read
                    // into newComment and discarded, so EmbeddedStore keeps its value from the
                    // fixed block.
                    bool bEmbeddedStoreIsAccurate = newComment.Offset >= Comment.Offset;
                    if (bEmbeddedStoreIsAccurate)
                        Comment = newComment;
                    reader.Read(out EcuHeader, false);
                    reader.Read(out Signature, false);
                    reader.Read(out MuxInfo, false);
                    reader.Read(out ChannelInfo, false);
                    if (bEmbeddedStoreIsAccurate)
                        reader.Read(out EmbeddedStore, false);
                    else reader.Read(out newComment, false);
                    StatusBlockInfo.Length = reader.ReadInt64();
                    StatusBlockInfo.Offset = reader.ReadInt64();
                    StatusBlockData.Length = reader.ReadInt64();
                    StatusBlockData.Offset = reader.ReadInt64();
                    reader.Read(out DeviceEvents, false);
                }

                if (IsVersion(15, reader))
                    reader.Read(out FirstTimestamp);


                if (IsVersion(16, reader))
                {
                    CompressionPageSize = reader.ReadInt32();
                }
                if (IsVersion(17, reader))
                {
                    TimeMasterId = reader.ReadUInt32();
                    TimeMasterRecordingId = reader.ReadUInt32();
                    TimeSlaveId = reader.ReadUInt32();
                }


                
                // Clips a comment that runs past the end of the stream. For example, with offset
                // 1000 and length 500, a 1200-byte stream gives length 200, and a 900-byte stream
                // gives offset 900 and length 0.
                long length = stream.Length;
                if (Comment.Length != 0 && Comment.Offset + Comment.Length > length)
                {
                    if (length > Comment.Offset)
                        Comment.Length = length - Comment.Offset;
                    else
                    {
                        Comment.Offset = length;
                        Comment.Length = 0;
                    }
                }

                return stream.Position;
            }
        }

        /// <summary>
        /// Writes the same layout Read expects, with each block gated by Version, and returns the
        /// end position of the header.
        /// </summary>
        public long Write(Stream stream)
        {
            lock (stream)
            {
                // Always writes at offset 0, so a later call overwrites the earlier header in
                // place; the header length depends on Version and PrefaceObjectsData.
                stream.Position = 0;
                using BinaryWriter writer = new(stream, Constants.ANSIEncoding, true);

                writer.Write(Intro, 16);
                writer.Write(gap1);
                writer.Write(gap2);
                writer.Write(SamplesDeprecated);
                writer.Write(MuxSets);

                writer.Write(FileVersionData);
                writer.Write((byte)MemoryVersion);

                writer.Write(Comment);
                writer.Write(EcuHeader);
                writer.Write(Signature);
                writer.Write(MuxInfo);
                writer.Write(ChannelInfo);
                writer.Write(EmbeddedStore);

                // As on reading, old files and files whose ECU header follows the fixed block
                // directly have no extended preface.
                if (FileVersion <= FILE_V04 || EcuHeader.Offset == stream.Position)
                    return stream.Position;

                writer.Write(Version);

                // Written even where Read was told to skip them, so the 128 bytes are always
                // present once the extended block is written.
                for (int i = 0; i < MuxSamples.Length; ++i)
                    writer.Write(MuxSamples[i]);
                if (Version >= 2)
                    writer.Write(FirstLapIndex);
                if (Version >= 3)
                    writer.Write(Projekt);
                if (Version >= 4)
                    writer.Write(OutingNr);
                if (Version >= 5)
                    writer.Write(bMuxChannels);
                
                if (Version >= 6)
                {
                    writer.Write((int)StatusBlockInfo.Length);
                    writer.Write((int)StatusBlockInfo.Offset);
                    writer.Write((int)StatusBlockData.Length);
                    writer.Write((int)StatusBlockData.Offset);
                }
                if (Version >= 8)
                {
                    writer.Write(LapNr);
                    writer.Write(FragmentNr);
                }
                if (Version >= 9)
                {
                    // A null object block is written as length 0 with no bytes.
                    PrefaceObjectsData ??= new byte[0];
                    writer.Write(PrefaceObjectsData.Length);
                    writer.Write(PrefaceObjectsData);
                }

                if (Version >= 12)
                {
                    long stampedRealTime;
                    try
                    {
                        // DateTime.MinValue is stored as 0. Dates that ToFileTime cannot
                        // represent, such as those before 1601, raise ArgumentOutOfRangeException.
                        stampedRealTime = (RealTime == DateTime.MinValue ? 0 : RealTime.ToFileTime());
                    }
                    catch
                    {
                        throw new ArgumentOutOfRangeException($"Preface.Realtime value is out of range");
                    }

                    writer.Write(stampedRealTime);
                }

                if (Version >= 13)
                {
                    writer.Write(UserOutingNr);
                    writer.Write(UserLapNr);
                    writer.Write(EndOfRecordingSample);
                }
                else
                {
                    // Keeps the in-memory fields consistent with what Read reports for a pre-13
                    // preface.
                    UserOutingNr = OutingNr;
                    UserLapNr = LapNr;
                    EndOfRecordingSample = false;
                }

                if (Version >= 14)
                {
                    // The version 14 comment slot repeats Comment at 64-bit width, so the reader
                    // takes it and the embedded store that follows.
                    FileIndex newComment = Comment;
                    writer.Write(newComment, false);
                    bool bEmbeddedStoreIsAccurate = newComment.Offset >= Comment.Offset;
                    if (bEmbeddedStoreIsAccurate)
                        Comment = newComment;
                    writer.Write(EcuHeader, false);
                    writer.Write(Signature, false);
                    writer.Write(MuxInfo, false);
                    writer.Write(ChannelInfo, false);
                    if (bEmbeddedStoreIsAccurate)
                        writer.Write(EmbeddedStore, false);
                    else
                        writer.Write(newComment, false);
                    // Unlike version 6, these are written at full 64-bit width.
                    writer.Write(StatusBlockInfo.Length);
                    writer.Write(StatusBlockInfo.Offset);
                    writer.Write(StatusBlockData.Length);
                    writer.Write(StatusBlockData.Offset);
                    writer.Write(DeviceEvents, false);
                }
                // Uses Timestamp's explicit conversion to long, and Read's 15 branch takes the
                // value back.
                if (Version >= 15)
                    writer.Write((long)FirstTimestamp);
                
                if (Version >= 16)
                {
                    writer.Write(CompressionPageSize);
                }
                if (Version >= 17)
                {
                    writer.Write(TimeMasterId);
                    writer.Write(TimeMasterRecordingId);
                    writer.Write(TimeSlaveId);
                }

                
                // Applies the same clipping as Read, against the stream length at the moment the
                // header has been written.
                long length = stream.Length;
                if (Comment.Length != 0 && Comment.Offset + Comment.Length > length)
                {
                    if (length > Comment.Offset)
                        Comment.Length = length - Comment.Offset;
                    else
                    {
                        Comment.Offset = length;
                        Comment.Length = 0;
                    }
                }

                return stream.Position;
            }
        }
    }
}
