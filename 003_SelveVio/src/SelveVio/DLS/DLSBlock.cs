/*
 * Describes one DLS block layout and turns received raw payloads into per-block data for its
 * stream. Channels are added through CreateChannel, which widens Size to the furthest channel end.
 * Convert skips highspeed blocks, expands RLE payloads through ConvertV5, and untransposes method
 * 4+ payloads and decodes their delta timestamps in ConvertFinal. ConvertFinal2 then records the
 * first timestamp and hands status data or pooled DLSBlockData objects to the DLSStream. Block and
 * block-data counters are raised with Interlocked on both the block and its stream.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Buffers.Binary;
using Ixdalin.Types.DCP;
using Ixdalin.Types.DLS;

namespace SelveVio.DLS
{
	#region DLSBlock
	/// <summary>
	/// Implements <see cref="Block"/> for a DLS block
	/// </summary>
	class DLSBlock : Block
	{
		#region Fields
		internal sPIDBlockDefinition PIDBlockDef;
		internal int Index;
		/// <summary>
		/// Bytes in a single block. CreateChannel grows it, conversions multiply it by the header's
		/// BlockCount to size payloads, and block data slices are cut at this stride.
		/// </summary>
		internal int Size;
		internal uint TimeStamp;
		/// <summary>
		/// Counts ConvertFinal2 calls for non-status blocks, while _BlockDataCount counts the
		/// individual blocks inside those calls.
		/// </summary>
		private int _BlockCount;
		private int _BlockDataCount;
		internal bool IsStatusBlock;
		internal bool IncludeInConvert;
		internal uint StatusDataOffset;
		internal uint StatusDataSize;
		internal double TimestampFrequency;
		internal double MinFrequency;
		internal double MaxFrequency;
		internal readonly List<DLSChannel> _Channels = new List<DLSChannel>(16);
		/// <summary>
		/// Pool of DLSBlockData reused across conversions. It grows to the largest BlockCount seen,
		/// and the same instances are passed to Set again on every later call.
		/// </summary>
		private readonly List<DLSBlockData> AllocatedBlockData = new List<DLSBlockData>(64);
		internal readonly DLSStream Stream;
		#endregion Fields

		#region Properties
		/// <inheritdoc/>
		public int Id { get { return Index; } }
		/// <inheritdoc/>
		public int PayloadSize { get { return Size; } }
		/// <inheritdoc/>
		public Channel[] Channels
		{
			get
			{
				// Returns a copy, so callers cannot change the channel list.
				return _Channels.ToArray();
			}
		}
		public int BlockCount { get { return _BlockCount; } }
		public int BlockDataCount { get { return _BlockDataCount; } }
		public bool IsHighspeed { get { return PIDBlockDef.IsHighspeedBlock; } }
		/// <summary>
		/// SampleFrequency acts as the number of samples per block here; CreateChannel uses it the
		/// same way when sizing highspeed channels.
		/// </summary>
		public int SamplesPerBlock { get { return (int)(PIDBlockDef.SampleFrequency); } }
		/// <summary>
		/// Example: a TimestampFrequency of 1000 with 10 samples per block gives 10000.
		/// </summary>
		public int HighspeedFrequency { get { return (int)(PIDBlockDef.TimestampFrequency * PIDBlockDef.SampleFrequency); } }
		#endregion Properties

		/// <summary>
		/// Leaves Stream null, so conversions on such a block only update TimeStamp.
		/// </summary>
		internal DLSBlock(uint size)
		{
			Size = (int)size;
		} // DLSBlock

		internal DLSBlock(DLSStream stream)
		{
			Stream = stream;
		} // DLSBlock

		internal DLSChannel CreateChannel(int index, DcpConfig dcpConfig, sChannelDefinition channelInfo)
		{
			DLSChannel channel = new DLSChannel(this, index, _Channels.Count, dcpConfig, channelInfo);
			_Channels.Add(channel);
			// Size only grows. A non-highspeed channel at offset 8 with 2 bytes needs 10 bytes; a
			// highspeed one with 10 samples needs 8 + 2 * 10 = 28.
			if (PIDBlockDef.IsHighspeedBlock)
				Size = Math.Max(Size, (int)(channel.Info.RecordingOffset + channel.ByteSize * PIDBlockDef.SampleFrequency));
			else
				Size = Math.Max(Size, (int)(channel.Info.RecordingOffset + channel.ByteSize));
			return channel;
		} // CreateChannel

		/// <summary>
		/// Reads control bytes from data_in until len_in bytes are consumed, writing runs into
		/// data_out. It returns true only when exactly len_out bytes were produced, so short or
		/// overlong input yields false.
		/// </summary>
		internal bool UnpackRLE(ReadOnlySpan<byte> data_in, int len_in, Span<byte> data_out, int len_out)
		{
			bool ret = true;
			for (int i = 0; i < len_in; i++)
			{
				int len;
				if ((data_in[i] & 0x80) != 0)
				{
					// Run of 3..130 bytes of equal value
					len = 2 - (sbyte)data_in[i];
					// Example: control byte 0xFF is -1 as sbyte, giving 3 copies, and 0x80 is
					// -128, giving 130. The control byte and one value byte are consumed.
					if (len_out < len)
					{
						ret = false;
						break;
					}
					for (int j = 0; j < len; j++)
						data_out[j] = data_in[i + 1];
					i += 1;
				}
				else
				{
					// Uncompressed bytes, 1..128 bytes
					len = data_in[i] + 1;
					// Control byte 0 copies one literal byte and 127 copies 128; i is then
					// advanced past them.
					if (len_out < len)
					{
						ret = false;
						break;
					}
					for (int j = 0; j < len; j++)
						data_out[j] = data_in[i + j + 1];
					i += len;
				}
				// The output window moves forward, so the next run writes at index 0 again.
				data_out = data_out.Slice(len);
				len_out -= len;
			}
			return ret && len_out == 0;
		} // UnpackRLE

		/// <summary>
		/// Sorts block data and performs TimeStamp decoding
		/// </summary>
		/// <param name="dest">Destination buffer</param>
		/// <param name="source">Source buffer</param>
		/// <param name="blockCount">Number of blocks</param>
		/// <param name="blockSize">Blocksize in bytes</param>
		void SortBlockData(Span<byte> dest, ReadOnlySpan<byte> source, int blockCount, int blockSize)
		{
			// Sort the data first
			int index = 0;
			// Source is transposed: byte b of block i sits at source[i + b * blockCount]. With 3
			// blocks of 2 bytes, a0 b0 c0 a1 b1 c1 becomes a0 a1 b0 b1 c0 c1.
			for (int i = 0; i < blockCount; i++)
			{
				int j = i;
				for (int b = 0; b < blockSize; b++)
				{
					dest[index] = source[j];
					index++;
					j += blockCount;
				}
			}

			// Process received TimeStamps
			uint ts = 0;
			// The first 4 bytes of each block hold a big-endian difference to the previous block.
			// The running sum replaces them, so differences 100, 5, 5 become 100, 105, 110,
			// wrapping on uint overflow.
			for (int i = 0; i < blockCount; i++)
			{
				Span<byte> block = dest.Slice(i * blockSize);
				ts += BinaryPrimitives.ReadUInt32BigEndian(block);
				BinaryPrimitives.WriteUInt32BigEndian(block, ts);
			}
		} // SortBlockData

		internal bool Convert(IBlockHeader blockHeader, Span<byte> data)
		{
			// Don't process highspeed blocks
			if (PIDBlockDef is not null && PIDBlockDef.IsHighspeedBlock)
				return true;

			// A non-zero CompressedLen marks RLE data; the expanded length must equal BlockCount *
			// Size or the whole conversion fails.
			if (blockHeader.CompressedLen != 0)
				return ConvertV5(blockHeader, data);
			else
				return ConvertFinal(blockHeader, data);
		} // Convert

		internal bool ConvertV5(IBlockHeader blockHeader, Span<byte> data)
		{
			// Unpack the RLE data
			int dst_len = blockHeader.BlockCount * Size;
			Span<byte> unpackedData = new byte[dst_len];
			if (!UnpackRLE(data, blockHeader.CompressedLen, unpackedData, dst_len))
				return false;

			// Convert the data
			return ConvertFinal(blockHeader, unpackedData);
		} // ConvertV5

		bool ConvertFinal(IBlockHeader blockHeader, Span<byte> data)
		{
			// If not transposed then we have uncompressed data only
			int len = blockHeader.BlockCount * Size;
			// Method 4 and above send blocks byte-transposed, so they are rebuilt into a new
			// buffer before decoding; lower methods are passed on as received.
			if (blockHeader.Method >= 4)
			{
				Span<byte> sortedData = new byte[len];
				SortBlockData(sortedData, data, blockHeader.BlockCount, Size);
				return ConvertFinal2(blockHeader, sortedData);
			}
			else
				return ConvertFinal2(blockHeader, data);
		} // ConvertFinal

		bool ConvertFinal2(IBlockHeader blockHeader, Span<byte> data)
		{
			// Only the first block's timestamp is kept; on the sorted path it is already the
			// absolute value.
			TimeStamp = (uint)data[0] << 24 // MSb first !
				| (uint)data[1] << 16
				| (uint)data[2] << 8
				| data[3];

			// Blocks built without a stream stop here after recording the timestamp.
			if (Stream is null)
				return true;

			// Don't asynchronously notify data sinks for status blocks
			if (IsStatusBlock)
				Stream.SetDynamicStatusBlockData(this, data.Slice(4));
			else
			{
				// Only non-status blocks reach the counters and the BlockReceived notification;
				// status data goes to the stream without its 4-byte timestamp.
				Interlocked.Increment(ref _BlockCount);
				Interlocked.Increment(ref Stream._BlockCount);
				DLSBlockData[] blockData = new DLSBlockData[blockHeader.BlockCount];
				for (int i = 0; i < blockData.Length; i++)
				{
					// The pool grows only when this conversion holds more blocks than any before.
					if (AllocatedBlockData.Count <= i)
						AllocatedBlockData.Add(new DLSBlockData());
					DLSBlockData bd = AllocatedBlockData[i];
					// Each entry covers one Size-byte slice of data, with block i starting at i *
					// Size.
					bd.Set(this, data.Slice(i * Size, Size));
					blockData[i] = bd;
					if (Stream is not null)
					{
						Interlocked.Increment(ref _BlockDataCount);
						Interlocked.Increment(ref Stream._BlockDataCount);
					}
				}
				// The array is new on each call, but its elements are the pooled instances.
				Stream.RaiseBlockReceived(this, blockData);
			}
			return true;
		} // ConvertFinal2
	}
	#endregion DLSBlock
}
