using System.IO.Compression;
using System.Runtime.InteropServices;
using Ixdalin.DFA;
using Ixdalin.DFA.DarabFile;
using Ixdalin.DFA.DarabFileWriter;
using Ixdalin.DFA.Helpers;
using Ixdalin.Types.DCP;
using Xunit;

namespace SelveVio.Tests;

public class DarabFileTests
{
	// setup creates the channels and returns what appends the samples after Create.
	static Dictionary<string, double[]> WriteAndRead(int pageSize, Func<DarabFileWriterV2, IDarabFileWriterTimeline, Action> setup, out int deflatedPages, double resolution = 0.001)
	{
		var path = Path.Combine(Path.GetTempPath(), $"dfa-{Guid.NewGuid():N}.dat");
		try
		{
			using (var writer = new DarabFileWriterV2())
			{
				writer.Initialize();
				writer.Preface.CompressionPageSize = pageSize;
				var timeline = writer.CreateDiscreteTimeline(DarabDataType.Unsigned, 32, resolution);
				var append = setup(writer, timeline);
				writer.Create(path);
				append();
				writer.Close();
			}
			return Read(path, out deflatedPages, out _);
		}
		finally
		{
			File.Delete(path);
		}
	}

	// Reads every channel back with the library's reading code: PREFACE, the DCP at ChannelInfo,
	// each channel's page dictionary and its (deflated, byte-sorted) pages.
	internal static Dictionary<string, double[]> Read(string path, out int deflatedPages, out bool isProtected)
	{
		deflatedPages = 0;
		using var fs = File.OpenRead(path);
		var preface = new PREFACE();
		preface.Read(fs, false);
		Assert.Equal("Darab v1.00.000", preface.Intro);
		var info = new byte[preface.ChannelInfo.Length];
		fs.LockedRead(info, preface.ChannelInfo.Offset);
		var dcp = new DcpConfig();
		dcp.Deserialize(info);

		var result = new Dictionary<string, double[]>();
		foreach (var ch in dcp.Channels)
		{
			var dictionary = new byte[ch.m_Length];
			fs.LockedRead(dictionary, (long)ch.m_Offset);
			var head = MemoryMarshal.Read<sPageDictionary>(dictionary);
			var pages = MemoryMarshal.Cast<byte, sPage>(dictionary.AsSpan(sPageDictionary.StructSize)).ToArray();
			Assert.Equal(head.Count, pages.Length);
			var data = DataArray.Create((SampleIndexType)(long)ch.Samples, ch.DataType, ch.BitCount);
			int pageBytes = (int)(preface.CompressionPageSize * 8 / ch.BitCount * ch.BitCount / 8);
			for (int p = 0; p < pages.Length; p++)
			{
				var src = new byte[pages[p].CompressedSize];
				fs.LockedRead(src, pages[p].FileOffset);
				int offset = p * pageBytes, size = (int)Math.Min(pageBytes, head.UncompressedSize - offset);
				deflatedPages += size != src.Length ? 1 : 0;
				Compression.UncompressChannelData(data, offset, size, src, src.Length, ch.BitCount);
			}
			result[ch.Name] = Enumerable.Range(0, (int)ch.Samples).Select(i => data.GetRawValue((SampleIndexRO)i)).ToArray();
		}
		isProtected = preface.IsPasswordProtected;
		return result;
	}

	[Fact]
	public void WrittenFileReadsBackThroughTheLibraryReader()
	{
		const int n = 300;
		var channels = WriteAndRead(256, (writer, timeline) =>
		{
			var speed = writer.CreateChannel(new sChannelDefinition { Name = "Speed", Unit = "km/h", DataType = DarabDataType.Unsigned, BitCount = 16, Gain = 1 }, timeline);
			var temp = writer.CreateChannel(new sChannelDefinition { Name = "Temp", Unit = "C", DataType = DarabDataType.Signed, BitCount = 8, Gain = 1 }, timeline);
			return () =>
			{
				for (int i = 0; i < n; i++)
				{
					timeline.AppendTimestamp(new Timestamp(i * 10_000L));
					speed.AppendRawValue(i % 50 * 300);
					temp.AppendRawValue(i % 20 - 10);
				}
			};
		}, out var deflatedPages);

		Assert.True(deflatedPages > 0);
		Assert.Equal(Enumerable.Range(0, n).Select(i => (double)i), channels.Single(c => c.Key.StartsWith("Time-")).Value);
		Assert.Equal(Enumerable.Range(0, n).Select(i => (double)(i % 50 * 300)), channels["Speed"]);
		Assert.Equal(Enumerable.Range(0, n).Select(i => (double)(i % 20 - 10)), channels["Temp"]);
	}

	// A signed 1-bit sample stores -1 as a set bit; reading it must give -1 again, not 0.
	[Fact]
	public void SignedOneBitChannelReadsBackItsValues()
	{
		double[] values = [-1, 0, 0, -1, -1, 0];
		var channels = WriteAndRead(256, (writer, timeline) =>
		{
			var flag = writer.CreateChannel(new sChannelDefinition { Name = "Flag", DataType = DarabDataType.Signed, BitCount = 1, Gain = 1 }, timeline);
			return () => flag.AppendRawValues(values);
		}, out _);

		Assert.Equal(values, channels["Flag"]);
	}

	// A timeline with a period above one second keeps one tick per second; bytes short of a whole
	// sample end an AppendBytes call.
	[Fact]
	public void LongPeriodTimelineAndPartialSampleBytesAreWritten()
	{
		var channels = WriteAndRead(256, (writer, timeline) =>
		{
			var speed = writer.CreateChannel(new sChannelDefinition { Name = "Speed", DataType = DarabDataType.Unsigned, BitCount = 16, Gain = 1 }, timeline);
			return () =>
			{
				timeline.AppendTimestamps([new Timestamp(0), new Timestamp(20_000_000L), new Timestamp(40_000_000L)]);
				Assert.True(Task.Run(() => speed.AppendBytes(new byte[] { 1, 0, 2, 0, 3, 0, 4 })).Wait(5000));
			};
		}, out _, 2.0);

		Assert.Equal([0.0, 2, 4], channels["Time-1"]);
		Assert.Equal([1.0, 2, 3], channels["Speed"]);
	}

	// A PID block of a loaded configuration that has no time channel gets one from its resolution.
	[Fact]
	public void LoadedBlockWithoutTimeChannelGetsOne()
	{
		var channels = WriteAndRead(256, (writer, _) =>
		{
			writer.Dcp.DCPBlockDefinitions.Add(new sDCPBlockDefinition { DcpBlockId = 2 });
			writer.Dcp.PIDBlockDefinitions.Add(new sPIDBlockDefinition { PidBlockNr = 1, DcpBlockId = 2, TimestampResolution = 100 });
			writer.Dcp.Channels.Add(new sChannelDefinition { Id = writer.Dcp.Channels.NextId, Name = "Gear", BitCount = 8, RecordingPidBlockNr = 1 });
			writer.InitializeFromDcp();
			return () =>
			{
				((IDarabFileWriterTimeline)writer.Timelines[1]).AppendTimestamps([new Timestamp(0), new Timestamp(100_000L)]);
				writer.Channels.Values.Single(c => c.Definition.Name == "Gear").AppendRawValues([3, 4]);
			};
		}, out _);

		Assert.Equal([0.0, 1], channels["Time-2"]);
		Assert.Equal([3.0, 4], channels["Gear"]);
	}

	// Signed raw data comes back sign-extended and a double keeps its full precision.
	[Fact]
	public void RawDataAndValuesRoundTrip()
	{
		var index = (SampleIndexRO)0;
		foreach (var bits in new uint[] { 8, 16 })
		{
			var data = DataArray.Create(1, DarabDataType.Signed, bits);
			data.SetRawData(index, 5);
			Assert.Equal(5ul, data.GetRawData(index));
		}
		var doubles = DataArray.Create(1, DarabDataType.Float, 64);
		doubles.SetRawValue(index, 0.1);
		Assert.Equal(0.1, doubles.GetRawValue(index));
	}

	// Equal definitions share one cached quantisation; a rational with only p[4] in the denominator
	// is reciprocal, and a descending table is searched in its own direction.
	[Fact]
	public void QuantisationsAreCachedAndConvertRationalsAndDescendingTables()
	{
		Assert.Same(Quantisation.Get(QuantisationKind.Linear, [1, 2]), Quantisation.Get(QuantisationKind.Linear, [1, 2]));
		Assert.Equal(2, Quantisation.Get(QuantisationKind.Rational, [0, 2, 6, 0, 2, 0]).RawToPhysical(3));
		Assert.Equal(50, Quantisation.Get(QuantisationKind.InterpolatedTable, [10, 100, 0, 0]).RawToPhysical(5));
	}

	// Page and serializer compression ends with the Adler-32 trailer a standard zlib reader needs.
	[Fact]
	public void CompressedDataReadsBackThroughAZlibReader()
	{
		var data = Enumerable.Range(0, 1000).Select(i => (byte)(i % 7)).ToArray();
		var page = new MemoryStream();
		Compression.ZIPCompress(page, data);
		var serialized = new MemoryStream();
		using (var zip = Compression.CreateZipStream(serialized, true))
			zip.Write(data);
		uint a = 1, b = 0;
		foreach (var d in data)
			b = (b + (a = (a + d) % 65521)) % 65521;
		foreach (var ms in new[] { page, serialized })
		{
			Assert.Equal(b << 16 | a, System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(ms.ToArray().AsSpan()[^4..]));
			ms.Position = 0;
			using var zlib = new ZLibStream(ms, CompressionMode.Decompress);
			var back = new MemoryStream();
			zlib.CopyTo(back);
			Assert.Equal(data, back.ToArray());
		}
	}

	// An old header is written back without the extended preface that would overwrite its ECU header;
	// a string goes out as ushort length, text and trailing zero.
	[Fact]
	public void OldPrefaceKeepsEcuHeaderAndStringsHaveOneLength()
	{
		using var file = new MemoryStream();
		file.Write([.. new byte[128], 1, 2, 3, 4]);
		var preface = new PREFACE { Intro = "Darab v1.00.000", FileVersion = PREFACE.FILE_V04, EcuHeader = new FileIndex(128, 4) };
		Assert.Equal(128, preface.Write(file));
		Assert.Equal(new byte[] { 1, 2, 3, 4 }, file.ToArray()[128..]);

		var text = new MemoryStream();
		using (var writer = new BinaryWriter(text))
			Ixdalin.DFA.StreamExtensions.Write(writer, "ab");
		Assert.Equal(new byte[] { 3, 0, (byte)'a', (byte)'b', 0 }, text.ToArray());
	}
}
