/*
 * Represents one sub-stream split out of a WinTax parent car; it can only create a data source
 * while it is linked to a parent. Its data source receives no bytes directly: on start it
 * subscribes to the DataReceived event of the parent's data source, and on stop it unsubscribes
 * and clears its configuration. Its car stream writes a per-car constants block.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Xml.Serialization;
using static System.MemoryExtensions;
using Ixdalin.DFA.DarabFile;
using Data = SelveVio.Telemetry;

namespace SelveVio.ExternalTelemetry.WinTax;

public partial class WinTaxChildCar : Car, ISubStream
{
    /// <summary>
    /// Set by the parent in AddSubStream and SetOwner and not serialized, so a child loaded from
    /// XML has no data source until the parent links it.
    /// </summary>
    [XmlIgnore] public WinTaxCar? WinTaxCar = null;

    public new static bool IsSupported { get; private set; } = false;

    public override string UIType => "WinTax Sub Stream";
    [XmlIgnore] CarType ICar.Type { get { return CarType.TelemetrieWinTax; } }

    public WinTaxChildCar()
    {
    }

    private protected override Data.IDataSource? CreateDataSource()
    {
        // Returns null while unlinked, so the child cannot acquire without its parent.
        return WinTaxCar == null ? null : new WinTaxSplitDataSource();
    }

    private protected override IStreamAnalyzer? CreateStreamAnalyzer(Data.IDataSource dataSource)
    {
        return (WinTaxSplitDataSource)dataSource;
    }

    private protected override CarStream CreateCarStream()
    {
        return new WinTaxChildCarStream(this);
    }

    partial class WinTaxSplitDataSource : Data.DataSourceImpl<WinTaxDataSource>, IStreamAnalyzer, Data.IStreamAnalyzer
    {
        EventHandler<DataReceivedEventArgs>? DataReceived;
        event EventHandler<DataReceivedEventArgs> IStreamAnalyzer.DataReceived { add { DataReceived += value; } remove { DataReceived -= value; } }

        WinTaxChildCar Car { get { return (WinTaxChildCar)base.Car; } }
        DcpConfigEx? DcpConfig;
        IStreamAnalyzer? DataSource;

        internal WinTaxSplitDataSource()
        {
        }

        void IDisposable.Dispose()
        {
        }

        private protected override void OnStart()
        {
            // The parent's source is captured at start, so OnStop unsubscribes from the same
            // instance even if the link changes later; the parent restarts started children
            // whenever its own source starts.
            DataSource = Car.WinTaxCar?.DataSource;
            if (DataSource != null)
            {
                DataSource.DataReceived += DataSource_DataReceived;
            }
        }

        private protected override Task OnStop()
        {
            if (DataSource != null)
            {
                DataSource.DataReceived -= DataSource_DataReceived;
            }
            DcpConfig = null;
            return Task.CompletedTask;
        }

        Dictionary<int, SampleGroup> MasterSampleGroupIdMap = new Dictionary<int, SampleGroup>();

        void Data.IStreamAnalyzer.AppendBytes(Span<byte> bytes)
        {
        }

        void Data.IStreamAnalyzer.Reset()
        {
        }
    }
}
