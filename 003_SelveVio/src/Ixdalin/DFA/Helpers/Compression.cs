/*
 * Packs channel data for storage. Wider samples are reordered into byte planes before zlib deflate
 * and restored after inflate, and the two-byte zlib header is skipped or checked so a raw
 * DeflateStream can do the work. UncompressChannelData chooses between a plain copy, direct
 * inflate and inflate followed by unsorting.
 */
using System.IO.Compression;

namespace Ixdalin.DFA.Helpers;

internal static partial class Compression
{
	/// <summary>
	/// Transposes records into byte planes: byte k of record i goes to dst[i + k * count]. With
	/// two-byte records, a0 a1 b0 b1 c0 c1 becomes a0 b0 c0 a1 b1 c1.
	/// </summary>
	private static void SortBytesX(byte[] dst, byte[] src, int bytes, uint recordSize)
	{
		long count = bytes / recordSize;

		int i = 0;
		int j = 0;

		while (j < src.Length)
		{
			int ofs = i;

			for (uint k = 0; k < recordSize; k++)
			{
				dst[ofs] = src[j];

				j++;

				ofs += (int)count;
			}

			i++;
		}
	}

	/// <summary>
	/// Inverse of SortBytesX: dst[j] is gathered from src[i + k * count], turning a0 b0 c0 a1 b1 c1
	/// back into a0 a1 b0 b1 c0 c1.
	/// </summary>
	private static void UnsortBytesX(byte[] dst, byte[] src, int bytes, uint recordSize)
	{
		long count = bytes / recordSize;

		int i = 0;
		int j = 0;

		while (j < dst.Length)
		{
			int ofs = i;

			for (uint k = 0; k < recordSize; k++)
			{
				dst[j] = src[ofs];

				j++;

				ofs += (int)count;
			}

			i++;
		}
	}
	/// <summary>
	/// Record size is the sample size in whole bytes, e.g. 16 bits give 2-byte records.
	/// </summary>
	public static void SortBytes(byte[] dst, byte[] src, int bytes, uint bitSize)
		=> SortBytesX(dst, src, bytes, (bitSize + 7) / 8);

	public static void UnsortBytes(byte[] dst, byte[] src, int bytes, uint bitSize)
		=> UnsortBytesX(dst, src, bytes, (bitSize + 7) / 8);

	public static void ZIPCompress(Stream stream, Span<byte> data)
	{
		// Writes the two-byte zlib header 0x789C, the deflate data and the Adler-32 trailer.
		using var zipStream = new ZLibStream(stream, CompressionMode.Compress, true);

		zipStream.Write(data);
	}

	public static bool ZIPUncompress(DataArray dst, int dstOffset, int dstSize, byte[] src, int srcSize)
	{
		try
		{
			using var stream = new MemoryStream(src, 0, srcSize);
			// The two zlib header bytes are skipped, not checked; any exception from inflating or
			// from dst.Read becomes false.
			stream.ReadByte();
			stream.ReadByte();
			using var zipStream = new DeflateStream(stream, CompressionMode.Decompress);
			dst.Read(dstOffset, dstSize, zipStream);
		}
		catch
		{
			return false;
		}

		return true;
	}

	/// <summary>
	/// Inflates into dst; dstSize comes back as the number of bytes inflated.
	/// </summary>
	public static bool ZIPUncompress(byte[] dst, ref int dstSize, byte[] src, int srcSize)
	{
		try
		{
			using var stream = new MemoryStream(src, 0, srcSize);
			stream.ReadByte();
			stream.ReadByte();
			using var zipStream = new DeflateStream(stream, CompressionMode.Decompress);
			// With throwing off, ReadAtLeast returns fewer bytes when the data ends early, and
			// that count replaces dstSize.
			dstSize = zipStream.ReadAtLeast(dst.AsSpan(0, dstSize), dstSize, false);
		}
		catch
		{
			return false;
		}

		return true;
	}

	public static void UncompressChannelData(DataArray dst, int dstOffset,
		int dstSize, byte[] src, int srcSize, uint bitSize)
	{
		// Equal sizes mean the block is stored uncompressed; one-byte samples below need no
		// unsorting and inflate straight into dst.
		if (dstSize == srcSize)
		{
			using var stream = new MemoryStream(src);
			dst.Read(dstOffset, dstSize, stream);
			return;
		}

		if (bitSize is >= 1 and <= 8)
		{
			ZIPUncompress(dst, dstOffset, dstSize, src, srcSize);
			return;
		}

		var sortedBytes = new byte[dstSize];
		ZIPUncompress(sortedBytes, ref dstSize, src, srcSize);
		var unsortedBytes = new byte[dstSize];
		UnsortBytes(unsortedBytes, sortedBytes, dstSize, bitSize);
		using var unsortedStream = new MemoryStream(unsortedBytes);
		dst.Read(dstOffset, dstSize, unsortedStream);
	}
	public static Stream OpenZipStream(byte[] data) => OpenZipStream(new MemoryStream(data, false));

	public static Stream OpenZipStream(Stream stream)
	{
		var code = stream.ReadByte() << 8 | stream.ReadByte();

		// At end of stream both reads give -1, so the combined code is -1 and the check fails.
		if (code != 0x789C)
			throw new FormatException("ZIP stream: Magic number invalid!");

		return new DeflateStream(stream, CompressionMode.Decompress, false);
	}

	public static Stream CreateZipStream(Stream stream, bool leaveOpen)
	{
		return new ZLibStream(stream, CompressionMode.Compress, leaveOpen);
	}
}
