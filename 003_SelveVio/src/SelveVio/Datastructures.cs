using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Ixdalin.DFA;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using SelveVio.Telemetry;
using Byte = System.Byte;
using double_t = System.Double;
using int8_t = System.SByte;
using int16_t = System.Int16;
using int32_t = System.Int32;
using int64_t = System.Int64;
using uint8_t = System.Byte;
using uint16_t = System.UInt16;
using uint32_t = System.UInt32;
using uint64_t = System.UInt64;

namespace SelveVio
{
	#region NetMsg structures

	/// <summary>
	/// Wire message describing one DCP stream. Read consumes only ServerId and CarId, while Write
	/// emits every field after a header.
	/// </summary>
	internal struct tDcpInfo
	{
		public uint32_t ServerId;       /// Id of the connected server
		public uint16_t CarId;          /// Id of the car
		public byte CarStreamId;        /// Id of the stream
		public bool CarIdValid;         /// Valid car Id
		public uint16_t DcpVersion;     /// Version of DCP-File
		public uint32_t BlockCount;     /// Number of blocks in DCP-file
		public uint32_t ChannelCount;   /// Number of channels in DCP-file
		public uint32_t ErrorBitCount;  /// Number of errorbits in DCP-file
		public uint32_t CarDataCount;   /// Number of car datasets since first one

		/// <summary>
		/// Version of message protocol.
		/// <para>1: first version (SelveVio V3.2.x)</para>
		/// <para>2: updated version (SelveVio V3.3.11)</para>
		/// </summary>
		public uint16_t Version { get { return 3; } }
		/// <summary>
		/// The version argument is not consulted; the layout read is always ServerId then CarId.
		/// </summary>
		public void Read(DataStreamReader stream, int version)
		{
			stream.Read(out ServerId);
			stream.Read(out CarId);
		}
		public void Write(DataStreamWriter stream)
		{
			stream.WriteHeader(WDSCommand.WDS_DCPInfo, Version);
			stream.Write(ServerId);
			stream.Write(CarId);
			stream.Write(CarStreamId);
			stream.Write(CarIdValid);
			stream.Write(DcpVersion);
			stream.Write(BlockCount);
			stream.Write(ChannelCount);
			stream.Write(ErrorBitCount);
			stream.Write(CarDataCount);
		}
	} // struct tDcpInfo

	internal struct tCarData
	{
		public uint32_t ServerId;               /// Id of connected server
		public uint16_t CarId;                  /// Id of car
		public byte CarStreamId;                /// Id of stream
		public byte DcpVersion;                 /// Version of DCP file
		public byte BlockIndex;                 /// DCP Index of block
		public ushort DataLen;                  /// length of data
		public uint32_t CarDataIndex;           /// Sample Index
		public SampleIndexType SampleLo;        /// lower part of 64-bit Sample Index
		public SampleIndexType SampleHi;        /// higher part of 64-bit Sample Index

		/// <summary>
		/// Runs once, on first use of the type, and serializes a default instance into a writer
		/// that is disposed straight away.
		/// </summary>
		static tCarData()
		{
			using (var stream = new DataStreamWriter(in AppSettings.Signature.Empty))
			{
				var data = default(tCarData);
				data.Write(stream);
			}
		}

		/// <summary>
		/// Version of message protocol.
		/// <para>1: first version (SelveVio V3.2.x)</para>
		/// <para>2: updated version (SelveVio V3.3.11)</para>
		/// </summary>
		public static ushort Version { get { return 2; } }

		/// <summary>
		/// Size of the header in bytes
		/// </summary>
		public static int HeaderSize
		{
			// Matches the bytes Write emits: 4+2+1+1+1+2+4+4+4 = 23, with SampleLo and SampleHi
			// written as 4-byte ints. Change this whenever Write changes.
			get { return 23; }
		}
		/// <summary>
		/// Unlike the other messages, no header is written here, so the caller handles any framing.
		/// </summary>
		public void Write(DataStreamWriter stream)
		{
			stream.Write(ServerId);
			stream.Write(CarId);
			stream.Write(CarStreamId);
			stream.Write(DcpVersion);
			stream.Write(BlockIndex);
			stream.Write(DataLen);
			stream.Write(CarDataIndex);
			// Each half is cast to int, so only its low 32 bits reach the stream.
			stream.Write((int)SampleLo);
			stream.Write((int)SampleHi);
		}
	} // struct tCarData

	internal struct tRepeatData
	{
		internal uint32_t ServerId;
		internal uint16_t CarId;
		internal uint32_t CarDataIndexStart;
		internal uint32_t CarDataIndexEnd;
		/// <summary>
		/// Version of message protocol.
		/// <para>1: first version (SelveVio V3.2.x)</para>
		/// <para>2: updated version (SelveVio V3.3.11)</para>
		/// </summary>
		internal uint16_t Version { get { return 1; } }

		internal void Read(DataStreamReader stream, int version)
		{
			stream.Read(out ServerId);
			stream.Read(out CarId);
			stream.Read(out CarDataIndexStart);
			stream.Read(out CarDataIndexEnd);
		}
		public void Write(DataStreamWriter stream)
		{
			stream.WriteHeader(WDSCommand.WDS_RepeatData, Version);
			stream.Write(ServerId);
			stream.Write(CarId);
			stream.Write(CarDataIndexStart);
			stream.Write(CarDataIndexEnd);
		}
	}

	internal struct tChannelDataPage
	{
		internal uint32_t ServerId;
		internal uint16_t CarId;
		internal int32_t LocalStart;
		internal int32_t LocalEnd;
		internal string Channel;
		/// <summary>
		/// Version of message protocol.
		/// <para>1: first version (SelveVio V3.2.x)</para>
		/// <para>2: updated version (SelveVio V3.3.11)</para>
		/// </summary>
		internal uint16_t Version { get { return 1; } }

		/// <summary>
		/// Channel name fills the rest of the stream after the four fixed fields.
		/// </summary>
		internal void Read(DataStreamReader stream, int version)
		{
			stream.Read(out ServerId);
			stream.Read(out CarId);
			stream.Read(out LocalStart);
			stream.Read(out LocalEnd);
			// The final byte of the remainder is dropped as a terminator. An empty remainder gives
			// a count of -1, and GetString throws.
			var length = (int)(stream.BaseStream.Length - stream.BaseStream.Position);
			Channel = Constants.ANSIEncoding.GetString(stream.ReadBytes(length), 0, length - 1);
		}
		internal void Write(DataStreamWriter stream)
		{
			stream.WriteHeader(WDSCommand.WDS_ChannelDataPage, Version);
			stream.Write(ServerId);
			stream.Write(CarId);
			stream.Write(LocalStart);
			stream.Write(LocalEnd);
			stream.Write(Channel);
		}
	}

	internal class tLapData
	{
		internal uint32_t ServerId;
		internal uint16_t CarId;
		internal uint16_t LapIndex;
		internal uint16_t LapNo;
		internal uint64_t TimeStart;
		internal uint64_t TimeEnd;
		internal uint64_t LapTime;
		internal double_t Consumption;
		internal Dictionary<uint, SampleIndexType> PidBlockSampleBegin;
		internal WdsCarStream WdsCarStream;
		internal int PidBlocksInLap;
		internal DateTime BeginOfRecordingUtc = DateTime.UtcNow;
		/// <summary>
		/// MaxValue serves as the initial value until an outing number is assigned.
		/// </summary>
		internal uint16_t OutingNo = uint16_t.MaxValue;

		/// <summary>
		/// Version of message protocol.
		/// </summary>
		internal uint16_t Version { get { return 2; } }

		internal void Write(DataStreamWriter stream)
		{
			stream.WriteHeader(WDSCommand.WDS_LapData, Version);
			stream.Write(ServerId);
			stream.Write(CarId);
			stream.Write(LapIndex);
			stream.Write(LapNo);
			stream.Write(TimeStart);
			stream.Write(TimeEnd);
			stream.Write(LapTime);
			stream.Write(Consumption);
			// A trailing 16-bit zero is always appended after Consumption.
			stream.Write((uint16_t)0);
		}

		/// <summary>
		/// Decrements the number of pending PID blocks and exports the lap when none are left.
		/// </summary>
		internal void DecrementPidBlocksInLap()
		{
			// Export fires only on the step that reaches exactly 0. Later calls go negative and
			// never export again.
			PidBlocksInLap--;
			if (PidBlocksInLap == 0)
				WdsCarStream.ExportLapAsync(this);
		}
	}

	#endregion NetMsg structures
}

namespace SelveVio.Telemetry
{
	#region Blocks & Materialized Channels

	/// <summary>
	/// A block represents a portion of a DCP-File.
	/// A block consists of a list of samples which contain the processed data at points of time.
	/// </summary>
	class Block : IBlock, IWdsBlock
	{
		/// <summary>
		/// Backs both FM40Length and RawLength. It is kept apart from Buffer, which is sized by
		/// PidBlockSize.
		/// </summary>
		private int FM40Size;

		#region IBlock Member

		int IBlock.FM40Length
		{
			get { return FM40Size; }
		}

		#endregion IBlock Member		

		#region IWdsBlock Members

		int IWdsBlock.RawLength
		{
			get { return FM40Size; }
		}

		SampleIndexType IWdsBlock.Samples
		{
			get { return Samples; }
		}

		uint IWdsBlock.Id
		{
			get { return BlockDef.Id; }
		}

		ReadOnlySpan<byte> IWdsBlock.ReadOnlyBuffer
		{
			get { return ReadOnlyBuffer; }
		}

		Span<byte> IWdsBlock.Buffer
		{
			get { return Buffer; }
		}

		IWdsChannel[] IWdsBlock.WdsChannels
		{
			// Builds a new array on every access.
			get { return Channels.Cast<IWdsChannel>().ToArray(); }
		}

		#endregion IWdsBlock Members

		#region Public Member

		/// <summary>
		/// Block Definition
		/// </summary>
		public sPIDBlockDefinition BlockDef { get; private set; }

		IEnumerable<IChannel> IBlock.Channels
		{
			get { return Channels; }
		}

		#endregion Public Member

		#region Private Member

		/// <summary>
		/// Buffer to store one PID-Frame/Fm40-Frame of one block.
		/// </summary>
		internal byte[] Buffer { get; private set; }

		internal Channel[] Channels { get; private set; }
		/// <summary>
		/// Link to the time channel.
		/// </summary>
		internal Channel TimeChannel { get; private set; }
		/// <summary>
		/// Link to the dist channel (may be null).
		/// </summary>
		internal Channel DistChannel { get; private set; }
		internal uint Id { get { return BlockDef.Id; } }
		internal SampleIndexType Samples { get; private set; }
		internal ReadOnlySpan<byte> ReadOnlyBuffer
		{
			get { return Buffer; }
		}

		#endregion Private Member

		/// <summary>
		/// Must run before Initialize or any channel access, because Channels stays null until
		/// then.
		/// </summary>
		internal virtual void Init(sPIDBlockDefinition blockDef, sDCPBlockDefinition dcpBlockDef, uint fm40Size,
				Channel[] channels, Channel timeChannel)
		{
			this.BlockDef = blockDef;

			this.FM40Size = (int)fm40Size;
			Buffer = new byte[BlockDef.PidBlockSize];
			this.Channels = channels;
			this.TimeChannel = timeChannel;
			// Stays null when no channel is named "xdist".
			this.DistChannel = channels.FirstOrDefault(c => c.ChannelDef.Name == Constants.xDist);
		}

		internal void Initialize()
		{
			foreach (var c in Channels)
				c.Initialize();
		}

		/// <summary>
		/// Copies one FM40 frame of this block into Buffer and adds its time stamp and distance.
		/// </summary>
		internal void CopyToBuffer(uint timeStamp, ulong distance, ReadOnlySpan<byte> data)
		{
			data.Slice(0, Math.Min(data.Length, FM40Size)).CopyTo(Buffer);
			TimeChannel.PutRawData(Buffer, timeStamp);
			DistChannel?.PutRawData(Buffer, distance);
		}

		/// <summary>
		/// Appends the sample information and gets the new global sample index .
		/// </summary>
		internal virtual SampleIndexType AppendChannelData()
		{
			// Returns the index before incrementing, so the first call yields 0 and Samples ends
			// as the count.
			var result = Samples;
			Samples++;
			return result;
		}
	} // Class Block

	#endregion Blocks & Materialized Channels
}
