/*
 * Gathers the samples of one channel into a page buffer of CompressionPageSize bytes. Each full
 * page is saved at a place reserved through the writer's allocation cursor, after a byte sort and
 * deflate. End stores the remaining samples, then writes a page dictionary that locates every
 * page, and points the channel definition's offset and length at it. Begin must run before any
 * append, because it creates the buffer.
 */
using Ixdalin.DFA.DarabFile;
using Ixdalin.Types.DCP;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;


namespace Ixdalin.DFA.DarabFileWriter
{
    partial class DarabFileWriterChannel : IDarabFileWriterChannel
    {
        DarabFileWriterV2 Writer;
        sChannelDefinition ChannelDef;

        IDarabFileWriterTimeline Timeline;

        DataArray RawData;

        /// <summary>
        /// The count of samples in the current page buffer; it is reset to zero after each saved
        /// page.
        /// </summary>
        SampleIndex RawDataSamples = new SampleIndex(null, SampleIndexType.Zero);

        public uint BitCount => ChannelDef.BitCount;

        public uint RawBitCount { get; private set; }

        /// <summary>
        /// Rounds up to whole bytes; e.g. 3 samples of 12 bits are 36 bits, or (36 + 7) / 8 = 5
        /// bytes.
        /// </summary>
        static int SamplesToBytes(long samples, uint bitCount)
        {
            return (int)((samples * bitCount + 7) / 8);
        }

        /// <summary>
        /// Rounds down to whole samples; e.g. 5 bytes at 12 bits hold 40 / 12 = 3 samples.
        /// </summary>
        static SampleIndexType BytesToSamples(int bytes, uint bitCount)
        {
            return (SampleIndexType)(bytes * 8 / bitCount);
        }


        public sChannelDefinition Definition => ChannelDef;
        
        List<sPage> Pages = new List<sPage>();

        internal DarabFileWriterChannel(DarabFileWriterV2 writer, sChannelDefinition channelDef, IDarabFileWriterTimeline timeline)
        {
            ChannelDef = channelDef;
            // The sample count is rebuilt from zero as pages are saved.
            ChannelDef.Samples = 0;

            Timeline = timeline;
            Writer = writer;

            RawBitCount = ChannelDef.BitCount;
            uint maskBitCount = channelDef.BitCount;
            // A mask of zero, or a mask with all RawBitCount low bits set, keeps the full bit
            // count. For 16 bits the full mask is -1 >>> 16, which is 0xFFFF; for 32 bits the
            // shift is 0, giving all ones.
            if ((channelDef.RecordingMask != 0) && ((int)channelDef.RecordingMask != (-1 >>> (32 - (int)RawBitCount))))
            {
                maskBitCount = 0;
                // Counts the set bits of the mask; e.g. 0x0F0 gives 4.
                for (uint mask = channelDef.RecordingMask; mask != 0; mask >>= 1)
                {
                    if ((mask & 1) != 0)
                        maskBitCount += 1;
                }
            }

            // Rounds the count up to a power of two; e.g. 3 bits become 4 and 9 bits become 16.
            uint newBitCount = 1;
            while (newBitCount < maskBitCount)
                newBitCount <<= 1;
            channelDef.BitCount = newBitCount;

            ChannelDef.RecordingMask = 0;
            ChannelDef.RecordingOffset = 0;
        }

        internal void Begin()
        {
            // The page capacity in samples; e.g. 32768 bytes at 16 bits gives 16384 samples.
            SampleIndexType pageSize = BytesToSamples(Writer.Preface.CompressionPageSize, BitCount);

            RawData = DataArray.Create(pageSize, ChannelDef.DataType, BitCount);
        }

        /// <summary>
        /// Copies whole samples only, and bytes left over that do not make up a full sample are
        /// dropped. Each pass fills at most the rest of the page, then saves the page once it is
        /// full. For example, 20 two-byte samples arriving with 10 places free save one page and
        /// start the next page with 10 samples.
        /// </summary>
        public void AppendBytes(ReadOnlySpan<byte> data)
        {
            while ((int)BytesToSamples(data.Length, BitCount) > 0)
            {
                SampleIndexType toAdd = BytesToSamples(data.Length, BitCount);
                if ((int)toAdd > ((int)RawData.Samples - (int)RawDataSamples))
                    toAdd = (SampleIndexType)RawData.Samples - (int)RawDataSamples;

                int restLength = SamplesToBytes((int)toAdd, BitCount);
                int rawOffset = SamplesToBytes((int)RawDataSamples, BitCount);
                RawData.SetRawBytes(rawOffset, data.Slice(0, restLength));
                RawDataSamples += (int)toAdd;
                data = data[restLength..];

                if(RawDataSamples == RawData.Samples)
                    SaveDataPage();
            }
        }

        public void AppendRawData(ulong rawData)
        {
            // Saves the page as soon as the new sample fills it, so the buffer is never full when
            // the next append starts.
            RawData.SetRawData((SampleIndexRO)RawDataSamples, rawData);
            RawDataSamples += 1;

            if (RawDataSamples == RawData.Samples)
                SaveDataPage();
        }
        public void AppendRawValue(double rawValue)
        {
            RawData.SetRawValue((SampleIndexRO)RawDataSamples, rawValue);
            RawDataSamples += 1;

            if (RawDataSamples == RawData.Samples)
                SaveDataPage();
        }

        public void AppendRawDatas(ulong[] rawDatas)
        {
            foreach (ulong rawData in rawDatas)
            {
                AppendRawData(rawData);
            }
        }

        public void AppendRawValues(double[] rawValues)
        {
            foreach (double rawValue in rawValues)
            {
                AppendRawValue(rawValue);
            }
        }


        /// <summary>
        /// Wider samples are byte-sorted before deflating; a page that does not shrink is stored as
        /// it is, which the reader tells by equal sizes.
        /// </summary>
        void SaveDataPage()
        {
            // An empty buffer writes nothing, so End after an exact page boundary adds no empty
            // page.
            if ((int)RawDataSamples == 0)
                return;

            byte[] page = new byte[SamplesToBytes((int)RawDataSamples, BitCount)];
            RawData.CopyTo(0, page);
            byte[] sorted = page;
            if (BitCount > 8)
            {
                sorted = new byte[page.Length];
                Helpers.Compression.SortBytes(sorted, page, page.Length, BitCount);
            }

            using (var ms = new System.IO.MemoryStream())
            {
                Helpers.Compression.ZIPCompress(ms, sorted);
                if (ms.Length < page.Length)
                    page = ms.ToArray();
            }

            // Space is reserved with the final size, which is the deflated size or the raw size
            // when deflating did not help.
            sPage p = new sPage { FileOffset = Writer.Reserve(page.Length), CompressedSize = page.Length };
            Writer.Write(p.FileOffset, page);
            Pages.Add(p);
            // Counts samples as they are saved; End derives the uncompressed size from this total.
            ChannelDef.Samples += (int)RawDataSamples;
            RawDataSamples = new SampleIndex(null, SampleIndexType.Zero);
        }

        internal void End()
        {
            // Saves the partly filled last page before the dictionary is built, so that page
            // appears in it.
            SaveDataPage();

            sPageDictionary[] dictionary = new sPageDictionary[1];
            dictionary[0].Count = Pages.Count;
            // The uncompressed size is computed from the total sample count, rounded up to whole
            // bytes.
            dictionary[0].UncompressedSize = SamplesToBytes(ChannelDef.Samples, BitCount);

            Span<byte> bDictionary = MemoryMarshal.AsBytes(dictionary.AsSpan());
            Span<byte> bPages = MemoryMarshal.AsBytes(Pages.ToArray().AsSpan());


            // The dictionary header is followed directly by the page table; e.g. 3 pages take 12 +
            // 36 = 48 bytes.
            ChannelDef.m_Length = (ulong)(bDictionary.Length + bPages.Length);
            ChannelDef.m_Offset = Writer.Reserve(ChannelDef.m_Length);

            Writer.Write((long)ChannelDef.m_Offset, bDictionary);
            Writer.Write((long)ChannelDef.m_Offset + bDictionary.Length, bPages);
        }
    }
}
