/*
 * Configures a WinTax telemetry source and keeps its sub-stream cars in step with the channels
 * reported by the data flow. The static constructor enables the type only on Windows when the
 * TelDSTClient4 COM class and its in-process DLL are registered; otherwise no data source is
 * created. While acquiring, the data source calls InitializeDcpConfig, which builds the master
 * configuration from every channel. When a sub-stream regex is set, it also splits channels that
 * carry a car name into per-car WinTaxChildCar entries, adding or reusing child cars and removing
 * those that no longer appear. SetOwner moves the children between service configurations together
 * with the parent.
 */
using System;
using System.ComponentModel;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Ixdalin.DFA.DarabFile;

namespace SelveVio.ExternalTelemetry.WinTax;

using Data = SelveVio.Telemetry;

[XmlType("WinTax")]
public class WinTaxCar : Car, ICar
{
    /// <summary>
    /// Stays false unless the static constructor finds the registered driver DLL on disk, and
    /// CreateDataSource returns null while it is false.
    /// </summary>
    public new static bool IsSupported { get; private set; } = false;

    internal new WinTaxDataSource DataSource => (WinTaxDataSource)base.DataSource;

    public override string UIType => "WinTax Telemetry";

    static WinTaxCar()
    {
        try
        {
            if (System.Runtime.InteropServices.RuntimeInformation.IsOSPlatform(System.Runtime.InteropServices.OSPlatform.Windows))
            {
                // Reads the CLSID of the data-flow COM class, then looks up that class's
                // InprocServer32 path; a missing key at either step leaves the type unsupported,
                // and any exception is swallowed so loading the type never fails.
                string? driverKey = Microsoft.Win32.Registry.GetValue(@"HKEY_CLASSES_ROOT\TelDSTClient4.TelDSTDataFlow\CLSID", null, null) as string;
                string? driverDll = driverKey == null ? null : (Microsoft.Win32.Registry.GetValue($@"HKEY_CLASSES_ROOT\CLSID\{driverKey}\InprocServer32", null, null) as string);
                IsSupported = (driverDll != null) && System.IO.File.Exists(driverDll);
            }
        }
        catch { }
    }

    [XmlIgnore] CarType ICar.Type { get { return CarType.TelemetrieWinTax; } }
    [XmlIgnore] MemoryVersion ICar.MemoryVersion { get { return MemoryVersion.MEMORY_TELEMETRIE_WINTAX; } }
    [XmlAttribute] [DefaultValue(0)] public int MCastPort { get; set; } = 0;
    [XmlAttribute("SubStreamRegEx")]
    [DefaultValue("")]
    public string SubStreamRegExString
    {
        get { return subStreamRegExString; }
        set
        {
            try
            {
                subStreamRegExString = value;
                // The text is stored before compiling, so an invalid pattern is still kept for
                // serialization while SubStreamRegEx becomes null and sub-stream splitting is
                // turned off; an empty string also disables it.
                SubStreamRegEx = subStreamRegExString.IsEmpty() ? null : new Regex(subStreamRegExString, RegexOptions.IgnoreCase);
            }
            catch
            {
                SubStreamRegEx = null;
            }
        }
    }
    string subStreamRegExString = "";
    internal Regex? SubStreamRegEx { get; private set; }
    [XmlElement("WinTaxSubStream")] public List<WinTaxChildCar> SubStreams { get; } = new List<WinTaxChildCar>();
    /// <summary>
    /// Copies the list under the same lock used for adds and removes, so callers can iterate the
    /// snapshot without holding the lock.
    /// </summary>
    [XmlIgnore] public WinTaxChildCar[] SubStreamsSafe { get { lock (SubStreams) { return SubStreams.ToArray(); } } }
    [XmlAttribute] [DefaultValue("")] public string SrcIPAddr { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string MCastAddr { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string EncryptionLibrary { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string DeviceName { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string SystemXmlPath { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string DefaultLoggingTablePath { get; set; } = "";
    /// <summary>
    /// Chooses DstFlow.None when true and DstFlow.SLOWRATE_OFF when false at the start of
    /// acquisition.
    /// </summary>
    [XmlAttribute("InclSlowRateChannels")]
    [DefaultValue(true)]
    public bool IncludeSlowRateChannels { get; set; } = true;
    [XmlAttribute] [DefaultValue("")] public string LapNoChannel { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string OutingNoChannel { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string LapFuelChannel { get; set; } = "";
    [XmlAttribute] [DefaultValue("")] public string DistanceChannel { get; set; } = "";
    /// <summary>
    /// In seconds; the acquisition loop keeps expecting more data for max(2 × BackFillDelay, 5)
    /// seconds after the frame count last changed.
    /// </summary>
    [XmlAttribute] [DefaultValue(0.3)] public double BackFillDelay { get; set; } = 0.3;

    public WinTaxCar()
    {
    }

    private protected override Data.IDataSource? CreateDataSource()
    {
        return IsSupported ? new WinTaxDataSource() : null;
    }

    /// <summary>
    /// The WinTax data source also serves as the stream analyzer, so the cast fails if another data
    /// source type is passed in.
    /// </summary>
    private protected override IStreamAnalyzer? CreateStreamAnalyzer(Data.IDataSource dataSource)
    {
        return (WinTaxDataSource)dataSource;
    }

    private protected override void CopyFrom(IWdsCar srcCar)
    {
        base.CopyFrom(srcCar);
        var src = (WinTaxCar)srcCar;
        BackFillDelay = src.BackFillDelay;
        // Connection and channel settings take effect only on a fresh acquisition, so any
        // difference stops the car and waits for it before copying; BackFillDelay is copied
        // without a stop.
        if (SrcIPAddr != src.SrcIPAddr || MCastAddr != src.MCastAddr || MCastPort != src.MCastPort || EncryptionLibrary != src.EncryptionLibrary || DeviceName != src.DeviceName || SystemXmlPath != src.SystemXmlPath || DefaultLoggingTablePath != src.DefaultLoggingTablePath || IncludeSlowRateChannels != src.IncludeSlowRateChannels || LapNoChannel != src.LapNoChannel || OutingNoChannel != src.OutingNoChannel || DistanceChannel != src.DistanceChannel || LapFuelChannel != src.LapFuelChannel || SubStreamRegExString != src.SubStreamRegExString)
        {
            Stop().Wait();
            SrcIPAddr = src.SrcIPAddr;
            MCastAddr = src.MCastAddr;
            MCastPort = src.MCastPort;
            EncryptionLibrary = src.EncryptionLibrary;
            DeviceName = src.DeviceName;
            SystemXmlPath = src.SystemXmlPath;
            DefaultLoggingTablePath = src.DefaultLoggingTablePath;
            IncludeSlowRateChannels = src.IncludeSlowRateChannels;
            LapNoChannel = src.LapNoChannel;
            OutingNoChannel = src.OutingNoChannel;
            DistanceChannel = src.DistanceChannel;
            LapFuelChannel = src.LapFuelChannel;
            SubStreamRegExString = src.SubStreamRegExString;
        }
        // Sub-streams are copied only while neither car is attached to a service configuration,
        // since an attached car gets its children through SetOwner and AddSubStream.
        if (this.ServiceConfig == null && src.ServiceConfig == null && src.SubStreams.Count > 0)
        {
            SubStreams.AddRange(src.SubStreams);
        }
    }

    /// <summary>
    /// Maps the four recording-control channel names through extractChannelName and groups channels
    /// by car name and sample rate. Each group is passed with its zero-based position as the group
    /// id; for example, channels at 100 Hz, 100 Hz and 10 Hz with the same car name give groups 0
    /// and 1.
    /// </summary>
    void InitializeDcpConfig(DcpConfigEx dcpConfig, IEnumerable<ChannelDefinition> channelDefs, Func<string, string> extractChannelName, Func<IEnumerable<ChannelDefinition>, int, SampleGroup> createSampleGroup)
    {
        dcpConfig.RecordingControl.LapNo = extractChannelName(LapNoChannel);
        dcpConfig.RecordingControl.OutingNo = extractChannelName(OutingNoChannel);
        dcpConfig.RecordingControl.LapFuel = extractChannelName(LapFuelChannel);
        dcpConfig.RecordingControl.Distance = extractChannelName(DistanceChannel);
        dcpConfig.SampleGroups = channelDefs.GroupBy(a => new { a.CarName, a.SampleRate }).Select(createSampleGroup).ToList<ExternalTelemetry.SampleGroup>();
    }

    /// <summary>
    /// Builds the master configuration from every channel of the flow. When a regex is set,
    /// channels with an empty car name form the shared part, and each distinct car name gets a
    /// child configuration of the shared channels plus its own. Child channel names are stripped by
    /// RemoveCarName, and the child's CarNo is taken from the first channel in its group.
    /// </summary>
    internal void InitializeDcpConfig(DcpConfigEx masterDcpConfig, WinTaxDataFlow DataFlow)
    {
        var regEx = SubStreamRegEx;
        var channelDefs = Enumerable.Range(0, DataFlow.ChannelCount).Select(i => DataFlow.GetChannel(i)).Select(channel => new ChannelDefinition(masterDcpConfig, channel, regEx)).ToArray();
        InitializeDcpConfig(masterDcpConfig, channelDefs, name => name, (channelDefs, groupId) => new SampleGroup(groupId, channelDefs));
        SetDcpConfigData(eDcpConfigType.DcpConfig, masterDcpConfig);

        // A working copy of the current children; every child found again is removed from it, so
        // only children absent from this table remain to be detached below.
        var existingStreams = SubStreams.ToList();
        if (regEx != null)
        {
            var masterChannels = channelDefs.Where(c => c.CarName.IsEmpty()).ToArray();
            var subStreamChannels = channelDefs.Where(a => !a.CarName.IsEmpty()).GroupBy(a => a.CarName);
            foreach (var subStreamChannel in subStreamChannels)
            {
                var subStreamDcpConfig = new DcpConfigEx { CarNo = subStreamChannel.First().CarNo };
                InitializeDcpConfig(subStreamDcpConfig, masterChannels.Concat(subStreamChannel), name => RemoveCarName(regEx, name), (channelDefs,groupId) => new SampleGroup(groupId, subStreamDcpConfig, masterDcpConfig, channelDefs));
                existingStreams.Remove(AddSubStream(subStreamChannel.Key, subStreamDcpConfig));
            }
        }
        // Children no longer named by any channel leave both the list and the service
        // configuration; with no regex this removes all of them.
        foreach (var substream in existingStreams)
        {
            lock (SubStreams) { SubStreams.Remove(substream); }
            Service.Config.RemoveCar(substream);
        }
    }

    /// <summary>
    /// Reuses a child with the same name from the list, then one of that type from the service
    /// configuration, and otherwise adds a new one. A newly linked child is saved to the
    /// configuration and started if needed. The given configuration is applied to the child in
    /// every case, so a known child is updated rather than recreated.
    /// </summary>
    internal WinTaxChildCar AddSubStream(string carName, DcpConfigEx dcpConfig)
    {
        WinTaxChildCar? car = SubStreams.FirstOrDefault(car => car.Name == carName);
        if (car == null)
        {
            if (!ServiceConfig.Cars.GetCar<WinTaxChildCar>(carName, out car))
            {
                car = ServiceConfig.AddCar(new WinTaxChildCar { Name = carName });
            }
            car.WinTaxCar = this;
            lock (SubStreams) { SubStreams.Add(car); }
            Service.SaveConfiguration(false);
            if (!car.IsStarted)
            {
                car.Start();
            }
        }
        car.SetDcpConfigData(eDcpConfigType.DcpConfig, dcpConfig);
        return car;
    }

    /// <summary>
    /// Returns the regex's "channel" group when the match succeeds and the group is non-empty, and
    /// the unchanged name otherwise; for example, a pattern with a channel group matching after
    /// "Car1_" turns "Car1_Speed" into "Speed".
    /// </summary>
    static string RemoveCarName(Regex regex, string channelName)
    {
        if (regex == null)
        {
            return channelName;
        }
        var match = regex.Match(channelName);
        if (match.Success == false)
        {
            return channelName;
        }
        string groupChannelName = match.Groups["channel"].Value;
        if (!groupChannelName.IsEmpty())
        {
            return groupChannelName;
        }
        else
        {
            return channelName;
        }
    }

    /// <summary>
    /// Children are removed from the old configuration before the base call changes the owner, and
    /// then re-added to the new one. The instance that AddCar returns is stored and relinked to
    /// this parent.
    /// </summary>
    internal override void SetOwner(ServiceConfig serviceConfig)
    {
        if (ServiceConfig != null)
        {
            // detach from old service config
            foreach (var substream in SubStreamsSafe)
            {
                Service.Config.RemoveCar(substream);
            }
        }

        base.SetOwner(serviceConfig);

        if (serviceConfig != null)
        {
            // attach to new service config
            var oldSubStreams = SubStreams.ToArray();
            SubStreams.Clear();
            foreach (var oldSubStream in oldSubStreams)
            {
                var substream = serviceConfig.AddCar(oldSubStream);
                substream.WinTaxCar = this;
                SubStreams.Add(substream);
            }
        }
    }

}
