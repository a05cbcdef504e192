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
	static Dictionary<string, double[]> WriteAndRead(int pageSize, Func<DarabFileWriterV2, IDarabFileWriterTimeline, Action> setup, out int deflatedPages)
	{
		var path = Path.Combine(Path.GetTempPath(), $"dfa-{Guid.NewGuid():N}.dat");
		try
		{
			using (var writer = new DarabFileWriterV2())
			{
				writer.Initialize();
				writer.Preface.CompressionPageSize = pageSize;
				var timeline = writer.CreateDiscreteTimeline(DarabDataType.Unsigned, 32, 0.001);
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
}
