using System.IO.Compression;
using System.Runtime.InteropServices;
using SelveVio;
using SelveVio.Tools;

namespace Ixdalin.Tools
{
    /// <summary>
    /// Builds one WDS packet: tPacketHeader, then the payload. GetBuffer sets the header's Size (whole
    /// packet), then compresses and encrypts the payload after its first encryptOffset bytes.
    /// </summary>
    internal class DataStreamWriter : BinaryWriter
    {
        readonly AppSettings.Signature Protection;
        public bool IsEncrypted => Protection.Enabled;
        public bool IsCompressed { get; }

        public DataStreamWriter(in AppSettings.Signature protection, bool compress = false) : base(new MemoryStream(), Constants.ANSIEncoding)
        {
            Protection = protection;
            IsCompressed = compress;
        }

        internal void WriteHeader(WDSCommand cmd, ushort version)
        {
            Write(new tPacketHeader { Cmd = cmd, Version = version }.GetBytes());
        }

        /// <summary>
        /// Counterpart of BinaryReader.Read(out string): character count including the terminator,
        /// then the ANSI characters and a 0.
        /// </summary>
        public override void Write(string value)
        {
            value ??= string.Empty;
            Write((ushort)(value.Length + 1));
            Write(Constants.ANSIEncoding.GetBytes(value + "\0"));
        }

        public byte[] GetBuffer(int encryptOffset = 0)
        {
            Flush();
            var packet = ((MemoryStream)BaseStream).ToArray();
            var start = tPacketHeader.StructSize + encryptOffset;
            var data = packet[start..];
            if (IsCompressed)
            {
                using var ms = new MemoryStream();
                using (var zip = new ZLibStream(ms, CompressionLevel.Fastest)) zip.Write(data);
                data = ms.ToArray();
            }
            if (IsEncrypted)
            {
                using var aes = Encryption.CreateAesEncryptor(Protection.Password);
                data = aes.EncryptCbc(data, aes.IV);
            }
            byte[] buffer = [.. packet.AsSpan(0, start), .. data];
            BitConverter.TryWriteBytes(buffer.AsSpan(4), (uint)buffer.Length);
            return buffer;
        }
    }

    /// <summary>
    /// Reads one WDS packet written by DataStreamWriter: decrypts with the given protection (when
    /// enabled) and inflates the car data commands that are compressed; the stream holds the payload.
    /// </summary>
    internal class DataStreamReader : BinaryReader
    {
        internal readonly tPacketHeader Header;

        public DataStreamReader(byte[] packet, AppSettings.Signature protection = null, int encryptOffset = 0)
            : base(new MemoryStream(Unpack(packet, protection, encryptOffset)), Constants.ANSIEncoding)
        {
            Header = MemoryMarshal.Read<tPacketHeader>(packet);
        }

        static byte[] Unpack(byte[] packet, AppSettings.Signature protection, int encryptOffset)
        {
            var header = MemoryMarshal.Read<tPacketHeader>(packet);
            var start = tPacketHeader.StructSize + encryptOffset;
            var data = packet[start..(int)header.Size];
            if (protection?.Enabled == true)
            {
                using var aes = Encryption.CreateAesEncryptor(protection.Password);
                data = aes.DecryptCbc(data, aes.IV);
            }
            if (header.Cmd is WDSCommand.WDS_CarDataCompressed or WDSCommand.WDS_CarDataCompressedEncrypted)
            {
                using var zip = new ZLibStream(new MemoryStream(data), CompressionMode.Decompress);
                using var ms = new MemoryStream();
                zip.CopyTo(ms);
                data = ms.ToArray();
            }
            return [.. packet.AsSpan(tPacketHeader.StructSize, encryptOffset), .. data];
        }
    }
}
