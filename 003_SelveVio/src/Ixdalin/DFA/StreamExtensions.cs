/*
 * BinaryReader and BinaryWriter helpers for file structures: offset/length index pairs in 32- or
 * 64-bit form, timestamps as one Int64, fixed-width zero-padded ANSI text, and length-prefixed
 * text.
 */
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
	/// Fixed-width text field of length bytes, zero padded; the text ends at the first zero.
	/// </summary>
	public static void Read(this BinaryReader reader, out string text, int length)
	{
		var bytes = reader.ReadBytes(length);
		var end = Array.IndexOf(bytes, (byte)0);
		// When the field has no zero byte, all of it is text.
		text = Constants.ANSIEncoding.GetString(bytes, 0, end < 0 ? bytes.Length : end);
	}

	/// <summary>
	/// Longer text is cut to length bytes.
	/// </summary>
	public static void Write(this BinaryWriter writer, string text, int length)
	{
		var bytes = new byte[length];
		// Shorter text leaves the rest of the buffer zero, which is the end marker the fixed-width
		// Read looks for.
		Constants.ANSIEncoding.GetBytes(text, 0, Math.Min(text.Length, length), bytes, 0);
		writer.Write(bytes);
	}

	public static void Write(this BinaryWriter writer, DarabFile.FileIndex value, bool as32Bit = false)
	{
		if (as32Bit)
		{
			// The casts keep only the low 32 bits of offset and length.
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

	public static void Write(this BinaryWriter writer, string text)
	{
		ushort length = (ushort)text.Length;

		if (length == 0)
		{
			writer.Write(length);
			return;
		}

		// The prefix counts the terminating zero char: "ab" writes 3, then 'a', 'b' and '\0',
		// while empty text writes only 0.
		writer.Write(++length);
		writer.Write(text.ToCharArray());
		writer.Write('\0');
	}
}

#endregion
