/*
 * Wire types for the WDS protocol: a timestamp counted in 100 ns units, a writer for server and
 * car info, a parser for client info, and a car message that both reads and writes.
 */
using Ixdalin.DFA;
using Ixdalin.Tools;
using SelveVio;

namespace SelveVio
{
    /// <summary>
    /// One second is 10,000,000 units, the same as TimeSpan ticks, so the TimeSpan conversion uses
    /// Time unchanged. Invalid is ulong.MaxValue.
    /// </summary>
    public struct tTimestamp
    {
        public const int Resolution = 10_000_000;
        public const double ResolutionDbl = 1e+07;
        public static readonly tTimestamp Zero = new();
        public static readonly tTimestamp Invalid
            = new(ulong.MaxValue);
        public ulong Time;
        /// <summary>
        /// Rounds to the nearest unit: 1.23456789 s gives 12345679.
        /// </summary>
        public tTimestamp(double seconds)
        {
            Time = (ulong)(seconds * ResolutionDbl + 0.5);
        }
        public tTimestamp(ulong time)
        {
            Time = time;
        }
        /// <summary>
        /// Treats timestamp × gain as seconds.
        /// </summary>
        public tTimestamp(ulong timestamp, double gain)
        {
            Time = (ulong)(timestamp * gain * ResolutionDbl + 0.5);
        }
        /// <summary>
        /// resolution is units per second, and the factor uses integer division. With 1000 the
        /// factor is 10000, so 5 becomes 50000. A resolution that does not divide 10,000,000 evenly
        /// truncates the factor, and 0 throws.
        /// </summary>
        public tTimestamp(ulong timestamp, ulong resolution)
        {
            Time = timestamp * (Resolution / resolution);
        }
        public static tTimestamp operator - (tTimestamp l, ulong r) => new(l.Time - r);
        public static tTimestamp operator +(tTimestamp l, ulong r) => new(l.Time + r);
        public static implicit operator ulong(tTimestamp t) => t.Time;
        public static implicit operator double(tTimestamp t) => (double)t.Time / ResolutionDbl;	
		
		public static implicit operator TimeSpan(tTimestamp t) => TimeSpan.FromTicks((long)t.Time);

        public bool IsValid      => Time != Invalid.Time;
        /// <summary>
        /// Truncates, so a Time of 12345679 at resolution 1000 gives 1234.
        /// </summary>
        public uint ToUInt32(uint resolution) { return (uint)(Time / (Resolution / resolution)); }
        /// <summary>
        /// Rounds Time × gain in seconds to the nearest whole number.
        /// </summary>
        public uint ToUInt32(double gain) { return (uint)(Time * gain / ResolutionDbl + .5); }
    };

    internal ref struct tServerInfo
    {
        const ushort  Version    = 3;
        public uint   SelveVioVersion;
        public string ServerName;
        public uint   ServerId;
        public bool   bRunning;
        public string ServerIP;
        public ushort ServerPort;
        public string MulticastIP;
        public ushort AlternativeBcastPort;
        public ushort CarCount;

        internal bool IsProtected => AppSettings.Default.Protection.Enabled;
        /// <summary>
        /// The field order is fixed. Encrypted streams also carry the protection data right after
        /// the header.
        /// </summary>
        internal void WriteHeader(DataStreamWriter stream)
        {
            if (stream.IsEncrypted)
            {
                stream.WriteHeader(WDSCommand.WDS_ServerInfoEncrypted, Version);
                stream.Write(AppSettings.Default.Protection.Data);
            }
            else
                stream.WriteHeader(WDSCommand.WDS_ServerInfo, Version);
            stream.Write(SelveVioVersion);
            stream.Write(ServerName);
            stream.Write(ServerId);
            stream.Write(bRunning);
            stream.Write(ServerIP);
            stream.Write(ServerPort);
            stream.Write(MulticastIP);
            stream.Write(AlternativeBcastPort);
            stream.Write(CarCount);
        }
        /// <summary>
        /// The colour profile is always empty, so only a zero length goes out.
        /// </summary>
        internal void WriteCarInfo(DataStreamWriter stream, IWdsCar car)
        {
            stream.Write(car.Id);
            stream.Write(car.Name);
            stream.Write((ushort)(IWdsCar.eCarTypes)car.Type);
            if (stream.IsEncrypted)
                stream.Write(car.ActualProtection.Hint);
            var colorProfile = Array.Empty<byte>();
            stream.Write((ushort)colorProfile.Length);
            stream.Write(colorProfile);
        }
    }

    internal class tClientInfo
    {
        internal string ClientName;
        internal bool   isMulticasting;
        internal string ClientIP;
        internal ushort ClientBCastPort;
        internal ushort ClientUdpPort;
        internal ushort ProtocolVersion;
        internal string AppName;
        internal string AppVersion;
        /// <summary>
        /// The name field is split on spaces into client name, app name and app version, so "Desk
        /// Viewer 2.1" gives Desk, Viewer and 2.1. Missing parts become empty strings.
        /// </summary>
        internal void Read(DataStreamReader stream, int version)
        {
            stream.Read(out ClientName);
            stream.Read(out isMulticasting);
            stream.Read(out ClientIP);
            stream.Read(out ClientBCastPort);
            stream.Read(out ClientUdpPort);
            stream.Read(out ProtocolVersion);
            var client = ClientName.Split(' ', StringSplitOptions.TrimEntries);
            ClientName = client[0];
            AppName    = client.Length >= 2 ? client[1] : "";
            AppVersion = client.Length >= 3 ? client[2] : "";
        }
    };

    internal struct tCarMsg
    {
        internal uint    ServerId;
        internal ushort  CarId;
        internal eCarMsg Msg;

        internal ushort Version => 1;
        /// <summary>
        /// Read expects the header to have been consumed already, while Write emits it.
        /// </summary>
        internal void Read(DataStreamReader stream, int version)
        {
            ServerId = stream.ReadUInt32();
            CarId    = stream.ReadUInt16();
            Msg      = (eCarMsg)stream.ReadUInt16();
        }
        internal void Write(DataStreamWriter stream)
        {
            stream.WriteHeader(WDSCommand.WDS_CarMsg, Version);
            stream.Write(ServerId);
            stream.Write(CarId);
            stream.Write((ushort)Msg);
        }
    }
}
