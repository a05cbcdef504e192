using Ixdalin.Types.DataBlocks;
using Ixdalin.Types.DCP.Utils;
using Newtonsoft.Json;

namespace Ixdalin.DFA;

#region -------------------------------- stream extensions ------------------------------------------------------------

internal static class StreamExtensions
{
	public static void Read(this BinaryReader reader, out DarabFile.FileIndex value, bool as32Bit = false)
	{
		if (as32Bit)
		{
			value.Offset = reader.ReadInt32();
			value.Length = reader.ReadInt32();
		}
		else
		{
			value.Offset = reader.ReadInt64();
			value.Length = reader.ReadInt64();
		}
	}
	public static void Read(this BinaryReader reader, out Timestamp timestamp)
	{
		timestamp = new Timestamp(reader.ReadInt64());
	}
	/// <summary>
	/// The 32-bit form truncates offset and length to int; values above int.MaxValue do not
	/// survive.
	/// </summary>
	public static void Write(this BinaryWriter writer, DarabFile.FileIndex value, bool as32Bit = false)
	{
		if (as32Bit)
		{
			writer.Write((int)value.Offset);
			writer.Write((int)value.Length);
		}
		else
		{
			writer.Write(value.Offset);
			writer.Write(value.Length);
		}
	}

	public static void Write(this BinaryWriter writer, ref Timestamp timestamp)
	{
		writer.Write(timestamp.Time);
	}

	/// <summary>
	/// Writes a ushort length counting the text plus its trailing zero char; an empty string writes
	/// only a zero length.
	/// </summary>
	public static void Write(this BinaryWriter writer, string text)
	{
		ushort length = (ushort)text.Length;

		if (length == 0)
		{
			writer.Write(length);
			return;
		}

		writer.Write(++length);
		// BinaryWriter also writes its own length prefix ahead of the string bytes.
		writer.Write(text);
		writer.Write('\0');
	}
}

#endregion
