/*
 * Defines the on-disk index records of a Darab file. sPageDictionary is a page count with a total
 * uncompressed size, followed in the file by one sPage per compressed data page. FileIndex gives
 * the offset and length of a file section.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;

namespace Ixdalin.DFA.DarabFile
{
#pragma warning disable IDE1006


    /// <summary>
    /// Pack = 1 leaves no padding, so the int and the long give a StructSize of 12 bytes.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    [DebuggerDisplay("Pages: {Count} Uncompressed: {UncompressedSize}")]
    struct sPageDictionary
    {
        public int Count;
        public long UncompressedSize;

        public static int GetSize(int pageCount)
        {
            // Size of the header plus its page table; e.g. 3 pages take 12 + 3 × 12 = 48 bytes.
            return StructSize + pageCount * sPage.StructSize;
        }

        public int GetSize()
        {
            return GetSize(Count);
        }

        public static int StructSize = Marshal.SizeOf<sPageDictionary>();
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    [DebuggerDisplay("FileOffset: {FileOffset} CompressedSize: {CompressedSize}")]
    struct sPage
    {
        public long FileOffset;
        public int CompressedSize;

        public static int StructSize = Marshal.SizeOf<sPage>();
    }

    [DebuggerDisplay("Offset/Length: {Offset} / {Length}")]
    struct FileIndex
    {
        public long Offset;
        public long Length;

        public FileIndex(long offset, long length)
        {
            Offset = offset;
            Length = length;
        }

        public FileIndex(ulong offset, ulong length)
        {
            Offset = (long)offset;
            Length = (long)length;
        }

        /// <summary>
        /// First byte after the section; e.g. offset 100 with length 20 ends at 120.
        /// </summary>
        public long End => Offset + Length;
    }

#pragma warning restore IDE1006
}
