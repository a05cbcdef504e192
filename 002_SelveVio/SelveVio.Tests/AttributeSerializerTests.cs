/*
 * Tests DCP serialization in two directions. In the first test a SelveVio DcpConfig with one
 * block, one value table and two channels is serialized, read by the Ixdalin DcpConfig and copied
 * back. It also checks that ids, names, scaling, formats, flags and sample counts survive each
 * path, while clusters survive only a direct copy. In the second test a password signature is
 * encoded, carried through a compressed serialization and decoded again.
 */
using System.Net;
using System.Runtime.InteropServices;
using System.Security;
using AttributeSerializer;
using Ixdalin.Types.DCP;
using Xunit;

namespace SelveVio.Tests;

public class AttributeSerializerTests
{
	// A stream's DCP as the server sends it (SynchronizeAndSerialize) is read by the file export's
	// Ixdalin DcpConfig and copied back into a stream DcpConfig (CopyFrom: Writer -> Reader).
	[Fact]
	public void ChannelDefinitionRoundTripsThroughWriterAndReader()
	{
		var config = new DcpConfig { CardInfo = "ECU 7" };
		var block = config.CreateGenericBlockDef("Lap-based channels");
		config.VTabs.Add(new sVTab { Id = config.VTabs.NextId, Name = "Gear", Default = "?", ValueTextPair = { new sVTabEntry { Value = 1, Text = "first" } } });
		// The second channel sets only its name, bit count and mask, so its other fields keep
		// their defaults; the last assertions expect gain 1 and recording offset 2 for it.
		config.AddGenericChannels(block, [
			new SelveVio.sChannelDefinition { Name = "lapno_tele", DataSource = "tele", Unit = "-", BitCount = 16, DataType = DarabDataType.Signed, Offset = -2.5, Gain = 0, ViewMax = 65535,
				Format = new sFormat { Len = 5, Dec = 1, Style = Ixdalin.Types.DCP.SignalKind.Digital }, Flags = Ixdalin.Types.DCP.sChannelDefinition.sFlags.ConverselyProportional, VTabId = 1, Clusters = { 3, 9 } },
			new SelveVio.sChannelDefinition { Name = "laptrig", BitCount = 8, RecordingMask = 1 },
		]);
		config.Channels[0].Samples = 70000;
		config.Channels[1].Samples = 200; // stored as UInt8

		var export = new Ixdalin.Types.DCP.DcpConfig();
		// The read-only MemoryStream wraps the serialized bytes, and the export config
		// deserializes from it.
		using (var ms = new MemoryStream(config.SynchronizeAndSerialize(config, new object()), false))
			export.Deserialize(ms);
		var fromExport = new DcpConfig();
		fromExport.CopyFrom(export);
		var copy = new DcpConfig();
		copy.CopyFrom(config);

		Assert.Equal("ECU 7", export.CardInfo);
		// Expects the generic block to be DCP block 1, with its PID block pointing back to block 1
		// and having size 3.
		Assert.Equal((1u, 1u, 3u), (export.DCPBlockDefinitions[0].Id, export.PIDBlockDefinitions[0].DcpBlockId, export.PIDBlockDefinitions[0].PidBlockSize));
		Assert.Equal("first", export.VTabs.find(1).ValueTextPair[0].Text);
		foreach (var ch in new Ixdalin.Types.DCP.sChannelDefinition[] { export.Channels[0], fromExport.Channels[0], copy.Channels[0] })
		{
			// UniqueName joins the name and the data source with a backslash, so "lapno_tele" and
			// "tele" give "lapno_tele\tele".
			Assert.Equal((1u, "lapno_tele\\tele", "-", 16u, DarabDataType.Signed), (ch.Id, ch.UniqueName, ch.Unit, ch.BitCount, ch.DataType));
			// Gain 0 stays 0 rather than being replaced, and the count of 70000 samples comes back
			// unchanged on every path.
			Assert.Equal((-2.5, 0.0, 65535.0, 70000L, 1u), (ch.Offset, ch.Gain, ch.ViewMax, ch.Samples, ch.VTabId));
			Assert.Equal((5, 1, Ixdalin.Types.DCP.SignalKind.Digital), (ch.Format.Len, ch.Format.Dec, ch.Format.Style));
			Assert.Equal(Ixdalin.Types.DCP.sChannelDefinition.sFlags.ConverselyProportional, ch.Flags);
		}
		Assert.Equal((2u, 2u, 1u, 1.0, 200L), (export.Channels[1].Id, export.Channels[1].RecordingOffset, export.Channels[1].RecordingMask, export.Channels[1].Gain, export.Channels[1].Samples));
		// The export path drops the clusters, while copying from another stream DcpConfig keeps
		// {3, 9}.
		Assert.Empty(fromExport.Channels[0].Clusters);
		Assert.Equal(new uint[] { 3, 9 }, copy.Channels[0].Clusters);
	}

	// The logger's compressed DCP info carries the password block: its hint and password come back,
	// an unprotected one reports no protection.
	[Fact]
	public void ProtectedDcpInfoGivesBackHintAndPassword()
	{
		var data = new byte[SignatureStruct.StructSize];
		// Encode writes the hint and the password into the fixed-size buffer; the next assertion
		// checks that the password does not appear there as plain Latin-1 text.
		new Signature(data, false) { PasswordHint = "pet's name", Password = "Rex-2024" }.Encode();
		Assert.DoesNotContain("Rex-2024", System.Text.Encoding.Latin1.GetString(data));
		var config = new Ixdalin.Types.DCP.DcpConfig { Signature = MemoryMarshal.Read<SignatureStruct>(data) };

		// GetSignature takes the signature back out of the compressed serialized bytes.
		Ixdalin.Types.DCP.DcpConfig.GetSignature(Writer.Serialize(config, SerializerArgs.UTF8Compressed), out var signature);
		Assert.True(SignatureExtension.Decode(in signature, out string hint, out SecureString password));
		Assert.Equal(("pet's name", "Rex-2024"), (hint, new NetworkCredential("", password).Password));

		Ixdalin.Types.DCP.DcpConfig.GetSignature(Writer.Serialize(new Ixdalin.Types.DCP.DcpConfig(), SerializerArgs.UTF8Compressed), out signature);
		// A default config carries no signature, so Decode returns false.
		Assert.False(SignatureExtension.Decode(in signature, out _, out SecureString _));
	}
}
