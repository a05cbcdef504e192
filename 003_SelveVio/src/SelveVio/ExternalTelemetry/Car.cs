/*
 * Runs one external-telemetry car. Start picks the protection, announces the car and starts a data
 * source. The data source asks the car for an analyzer and feeds it the received bytes. Each
 * config the analyzer reports replaces DcpGeneric and starts a fresh CarStream, and each decoded
 * record is appended to that stream. Stop clears DataSource at once and, once the source has
 * stopped, ends the recording under lock(this). SetDcpConfigData uses the same lock, so the two
 * never overlap. Derived cars change the source, analyzer or stream through the three virtual
 * factories.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Serialization;
using Ixdalin.Tools;
using SelveVio.Sessions;
using Data = SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry;

/// <summary>
/// External telemetry ("ExT") car: listens on ListenOnIP:ListenOnPort (UDP, or TCP with UseTCP); the
/// StreamAnalyzer turns the JSON DCP-config command into DcpGeneric and each sample group into a
/// record of CurrentStream. WinTax cars replace the data source and the analyzer.
/// </summary>
[XmlType("ExternalTelemetry")]
public class Car : TraceableObject, IWdsCar, Data.IDataSourceOwner
{
    public static bool IsSupported => true;
    public virtual string UIType => "External Telemetry";

    [XmlIgnore] public Service Service { get; set; }
    [XmlIgnore] public ushort Id { get; set; }
    [XmlAttribute] public string Name { get; set; } = "";
    [XmlAttribute] [DefaultValue("0.0.0.0")] public string ListenOnIP { get; set; } = "0.0.0.0";
    /// <summary>
    /// With port 0 the socket is bound to a port that the operating system chooses.
    /// </summary>
    [XmlAttribute] [DefaultValue(0)] public ushort ListenOnPort { get; set; }
    [XmlAttribute] [DefaultValue(false)] public bool UseTCP { get; set; }
    [XmlElement("Setupsheet")] [DefaultValue("")] public string SetupsheetFilePath { get; set; } = "";
    [XmlElement] public AppSettings.Signature Protection { get; set; } = AppSettings.Signature.Empty;
    /// <summary>
    /// XmlSerializer calls this to decide whether to write Protection, so an empty or disabled
    /// signature is left out of the file.
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)] public bool ShouldSerializeProtection() => Protection.Enabled;
    /// <summary>
    /// Fixed at each Start from the car's settings. It stays unchanged while the car runs.
    /// </summary>
    [XmlIgnore] public AppSettings.Signature ActualProtection { get; private set; } = AppSettings.Signature.Empty;

    /// <summary>
    /// A null value means the car is stopped, which is how IsStarted is computed.
    /// </summary>
    internal Data.IDataSource DataSource { get; private set; }
    [XmlIgnore] public Data.IFM40DataSource FM40DataSource => DataSource;
    internal DcpConfigEx DcpGeneric { get; private set; }
    internal CarStream CurrentStream { get; private set; }
    /// <summary>
    /// The raw bytes of the last config that was accepted, kept for the duplicate check in
    /// SetDcpConfigData. Stop clears it, so after a restart the first config is always applied.
    /// </summary>
    byte[] DcpConfigData;
    /// <summary>
    /// PacketsReceived is incremented on the receive thread. LastPacketsReceived is the count at
    /// the previous rate update.
    /// </summary>
    int PacketsReceived, LastPacketsReceived;
    DateTime StatisticsTimeUtc = DateTime.UtcNow;

    public bool IsStarted => DataSource != null;
    [XmlIgnore] public int PacketsPerSecond { get; private set; }
    public int BytesPerSecond => DataSource?.BytesPerSecond ?? 0;
    public int SkippedPacketsPerSecond => 0;
    CarType ICar.Type => CarType.TelemetrieV3;
    ICarStream ICar.CurrentStream => CurrentStream?.WdsCarStream;
    tTimestamp ICar.CurrentTimestamp => CurrentStream?.CurrentTimestamp ?? tTimestamp.Zero;

    public event EventHandler BeginRecording;
    internal void OnBeginRecording() => BeginRecording?.Invoke(this, EventArgs.Empty);

    private protected virtual Data.IDataSource CreateDataSource() => new ListenDataSource();
    private protected virtual IStreamAnalyzer CreateStreamAnalyzer(Data.IDataSource dataSource) => new StreamAnalyzer(this);
    private protected virtual CarStream CreateCarStream() => new CarStream(this);

    /// <summary>
    /// Started while a data source runs: a car without one (e.g. a WinTax car without the driver)
    /// stays stopped.
    /// </summary>
    public void Start()
    {
        if (IsStarted || Service == null) return;
        ActualProtection = this.SelectActualProtection();
        Service.SendCarMsg(null, this, eCarMsg.eCarMsgConnect);
        // If a derived factory returns null, the car stays stopped, because IsStarted checks this
        // property.
        DataSource = CreateDataSource();
        DataSource?.Start(this);
    }

    /// <summary>
    /// DataSource is cleared before the source stops, so IsStarted is false at once and configs
    /// that arrive meanwhile are ignored. The disconnect message is therefore sent before reception
    /// has ended.
    /// </summary>
    public Task Stop()
    {
        var dataSource = DataSource;
        if (dataSource == null) return Task.CompletedTask;
        DataSource = null;
        Service?.SendCarMsg(null, this, eCarMsg.eCarMsgDisconnect);
        return dataSource.Stop().ContinueWith(t =>
        {
            // The recording ends with the reception; the next start waits for a new DCP config.
            lock (this)
            {
                CurrentStream?.EndRecording();
                CurrentStream = null;
                DcpConfigData = null;
            }
        });
    }

    Data.IStreamAnalyzer Data.IDataSourceOwner.CreateStreamAnalyzer(Data.IDataSource dataSource)
    {
        // The base StreamAnalyzer is built from the car alone, and the data source is only passed
        // on to overrides. Hooking DataReceived here routes every decoded record to
        // Analyzer_DataReceived.
        var analyzer = CreateStreamAnalyzer(dataSource);
        analyzer.DataReceived += Analyzer_DataReceived;
        return analyzer;
    }
    bool Data.IDataSourceOwner.EnableAutoIniFileContent => false;
    byte[] Data.IDataSourceOwner.IniFileContent { get; set; }
    ushort Data.IDataSourceOwner.ProjectKey { get; set; }

    void Analyzer_DataReceived(object sender, DataReceivedEventArgs e)
    {
        Interlocked.Increment(ref PacketsReceived);
        // Records that arrive while no stream exists, before the first config or during a swap,
        // are counted but dropped.
        CurrentStream?.AppendData(e.PIDBlockId, e.Data);
    }

    /// <summary>
    /// A JSON config equal to the one in use is ignored (senders repeat it); any other config ends
    /// the current recording and starts a new stream with it.
    /// </summary>
    internal void SetDcpConfigData(eDcpConfigType type, byte[] data)
    {
        if (DcpConfigData != null && data.AsSpan().SequenceEqual(DcpConfigData)) return;
        try
        {
            // If deserialization fails, DcpConfigData keeps its old value. An identical faulty
            // config is then parsed and logged again each time it is repeated.
            var dcpConfig = DcpConfigEx.Deserialize(this, data);
            SetDcpConfigData(type, dcpConfig);
            // The bytes are stored only after a successful apply, even when the car turned out to
            // be stopped and nothing was applied.
            DcpConfigData = data;
        }
        catch (Exception ex)
        {
            Logging.Write($"{Name} - invalid DCP config", ex);
        }
    }

    internal void SetDcpConfigData(eDcpConfigType type, DcpConfigEx dcpConfig)
    {
        lock (this)
        {
            // This check runs under the lock, so a config that arrives after Stop cannot create a
            // stream that Stop would not end.
            if (!IsStarted) return;
            CurrentStream?.EndRecording();
            CurrentStream = null;
            dcpConfig.DcpConfig = null; // rebuilt from the current lists
            DcpGeneric = dcpConfig;
            CurrentStream = CreateCarStream();
        }
    }

    /// <summary>
    /// The packet rate is updated at most once per second. For example, with 1500 packets now, 1000
    /// at the last update and 2.0 seconds elapsed, the result is (1500 − 1000) / 2 = 250.
    /// </summary>
    void IWdsCar.UpdateStatistics()
    {
        DataSource?.UpdateStatistics();
        var seconds = (DateTime.UtcNow - StatisticsTimeUtc).TotalSeconds;
        if (seconds >= 1)
        {
            int packets = PacketsReceived;
            PacketsPerSecond = (int)Math.Round((packets - LastPacketsReceived) / seconds);
            LastPacketsReceived = packets;
            StatisticsTimeUtc = DateTime.UtcNow;
        }
        // The quality block is placed after the newest record, so it waits for the first one.
        if (CurrentStream?.PacketCount > 0) CurrentStream.AppendQualityBlock();
    }

    bool IWdsCar.WriteDcpInfo(DataStreamWriter stream, List<DataStreamWriter> additionalWDSPackets)
        => CurrentStream?.WdsCarStream?.WriteDcpInfo(stream, additionalWDSPackets) ?? false;
    void IWdsCar.RepeatData(ClientSession clientSession, tRepeatData repeatData) => CurrentStream?.WdsCarStream?.RepeatData(clientSession, repeatData);
    void IWdsCar.ChannelData(DataStreamWriter stream, tChannelDataPage request) => CurrentStream?.WdsCarStream?.ChannelData(stream, request);

    public Car Clone() => (Car)((ICloneable)this).Clone();
    object ICloneable.Clone()
    {
        // The boolean argument lets a non-public parameterless constructor be used. The clone
        // keeps the derived car type, and CopyFrom then fills in its settings.
        var clone = (IWdsCar)Activator.CreateInstance(GetType(), true);
        clone.CopyFrom(this);
        return clone;
    }
    void IWdsCar.CopyFrom(IWdsCar srcCar) => CopyFrom(srcCar);

    /// <summary>
    /// A change of the listening settings, protection or setup sheet stops the car first.
    /// </summary>
    private protected virtual void CopyFrom(IWdsCar srcCar)
    {
        // Throws InvalidCastException if the source is not a Car or derived from one.
        var src = (Car)srcCar;
        base.CopyFrom(src);
        // Only a car without an Id (a fresh clone) takes the source's Id, so an existing car keeps
        // its own.
        if (Id == 0) Id = src.Id;
        Name = src.Name;
        if (ListenOnIP != src.ListenOnIP || ListenOnPort != src.ListenOnPort || UseTCP != src.UseTCP || Protection != src.Protection || SetupsheetFilePath != src.SetupsheetFilePath)
        {
            // Blocks until reception has stopped. The car is not restarted here, so the caller
            // must call Start to use the new settings.
            Stop().Wait();
            ListenOnIP = src.ListenOnIP;
            ListenOnPort = src.ListenOnPort;
            UseTCP = src.UseTCP;
            Protection = src.Protection;
            SetupsheetFilePath = src.SetupsheetFilePath;
        }
    }

    public void Dispose() => Stop().Wait();

    /// <summary>
    /// Receives the car's UDP datagrams, or the bytes of one TCP sender after the other, into the analyzer.
    /// </summary>
    sealed class ListenDataSource : Data.DataSourceImpl<ListenDataSource>
    {
        /// <summary>
        /// The accepted TCP connection is kept so that OnStop can close it and unblock a waiting
        /// Receive.
        /// </summary>
        Socket Listener, Client;
        Thread ReceiveThread;
        new Car Car => (Car)base.Car;

        private protected override void OnStart()
        {
            // A ListenOnIP that cannot be parsed falls back to listening on all addresses.
            var endPoint = new IPEndPoint(IPAddress.TryParse(Car.ListenOnIP, out var ip) ? ip : IPAddress.Any, Car.ListenOnPort);
            Listener = Car.UseTCP ? new Socket(endPoint.AddressFamily, SocketType.Stream, ProtocolType.Tcp) : new Socket(endPoint.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
            Listener.Bind(endPoint);
            // A backlog of 1 fits the receive loop, which serves one TCP sender at a time.
            if (Car.UseTCP) Listener.Listen(1);
            var listener = Listener;
            // The thread gets its own listener reference so it can tell, after OnStart or OnStop
            // replaces the field, that it is outdated and must end.
            ReceiveThread = new Thread(() => Receive(listener)) { IsBackground = true, Name = Car.Name };
            ReceiveThread.Start();
        }

        void Receive(Socket listener)
        {
            var buffer = new byte[65536];
            while (Listener == listener)
            {
                try
                {
                    // For TCP this blocks in Accept, and a Receive result of 0 (the peer closed)
                    // ends the inner loop. For UDP the client is null, each Receive returns one
                    // datagram, and a zero-length datagram also ends the inner loop.
                    using var client = listener.SocketType == SocketType.Stream ? (Client = listener.Accept()) : null;
                    int count;
                    while ((count = (client ?? listener).Receive(buffer)) > 0)
                    {
                        Interlocked.Add(ref BytesReceived, count);
                        analyzer.AppendBytes(buffer.AsSpan(0, count));
                    }
                }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                {
                }
                // A new TCP sender starts with a clean analyzer.
                analyzer.Reset();
            }
        }

        private protected override Task OnStop()
        {
            var listener = Listener;
            var thread = ReceiveThread;
            // Clearing the field first makes the closes below end the receive loop. The blocked
            // Accept or Receive throws, the exception is caught, and the loop condition is then
            // false.
            Listener = null;
            ReceiveThread = null;
            listener?.Close();
            Client?.Close();
            // The join runs on the thread pool, so Stop returns at once and its task completes
            // when the receive thread has ended.
            return Task.Run(() => thread?.Join());
        }
    }
}
