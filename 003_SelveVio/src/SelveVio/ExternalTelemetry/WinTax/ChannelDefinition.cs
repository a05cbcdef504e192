/*
 * Extends the channel definition for WinTax telemetry with per-sample float values. One
 * constructor fills it from a TelDST channel and may split its name by regex into car name, car
 * number and bare channel name. The other copies such a master definition for a per-car
 * configuration, reusing the master's channel and value table. GetActualValue reads Values and
 * fills NaN gaps from ValueN1.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using Ixdalin.Types.DCP;
using TelDSTClient4.Net;
using Task = System.Threading.Tasks.Task;

namespace SelveVio.ExternalTelemetry.WinTax;

internal class ChannelDefinition : ExternalTelemetry.ChannelDefinition
{
    internal float[] Values { get; set; } = [];

    internal byte[] Status { get; } = new byte[1];

    internal string CarName { get; set; } = "";

    internal string ChannelName { get; set; } = "";

    /// <summary>
    /// Last valid value. It starts as NaN and is both the fallback and the starting point for
    /// interpolation in GetActualValue.
    /// </summary>
    internal float ValueN1 = float.NaN;

    internal ChannelDefinition()
    {
        Channel = null;
    }

    internal ChannelDefinition(DcpConfigEx DcpConfig, ITelDSTChannel6 channel, Regex? regex)
    {
        Channel = channel;

        Name = channel.Name;
        Unit = channel.Units;
        Description = channel.Description;
        Format = new() { Base = 10, Dec = (byte)channel.Decimals, Style = SignalKind.Digital };
        Type = typeof(float);
        SampleRate = channel.SampleRate;

        // create vtab if configured by winTax
        VTabId = GetVTabId(DcpConfig, Name!, Channel!.EnumConfiguration);

        // extract carName and carNo if channelName is properly regexed; a master channel keeps its name
        ChannelName = Name!;
        // The regex needs named groups car, carno and channel. A non-numeric carno gives 0, and
        // without a match the full name stays the channel name.
        if (regex != null)
        {
            Match match = regex.Match(Name!);
            if (match.Success)
            {
                CarName = match.Groups["car"].Value;
                CarNo = uint.TryParse(match.Groups["carno"].Value, out uint carNo) ? carNo : 0u;
                ChannelName = match.Groups["channel"].Value;
            }
        }
    }

    /// <summary>
    /// Name takes the master's bare ChannelName, so the parts matched outside the channel group are
    /// dropped.
    /// </summary>
    internal ChannelDefinition(DcpConfigEx DcpConfig, DcpConfigEx masterDcpConfig, ChannelDefinition masterDef)
    {
        MasterDef = masterDef;
        Channel = masterDef.Channel;

        Name = masterDef.ChannelName;
        Unit = masterDef.Unit;
        Description = masterDef.Description;
        Format = masterDef.Format;
        Type = typeof(float);
        SampleRate = masterDef.SampleRate;

        CarName = masterDef.CarName;
        ChannelName = masterDef.ChannelName;

        // copy vtab if configured
        if (!masterDef.VTabId.IsEmpty())
        {
            // A VTabId that is not found in the master config leaves VTabId unset.
            var masterVTab = masterDcpConfig.VTabs.Find(vtab => vtab.Id == masterDef.VTabId);
            if (masterVTab != null)
            {
                DcpConfig.VTabs.Add(masterVTab);
                VTabId = masterVTab.Id;
            }
        }
    }

    #region Not Serialized

    internal int SampleGroupId { get; set; } // sample group id

    internal ChannelDefinition? MasterDef { get; private set; }

    internal ITelDSTChannel6? Channel { get; private set; }

    internal int SampleFirst { get; set; } = 0; // index to first sample

    internal int SampleCount { get; set; } = 0; // number of samples

    internal uint CarNo { get; set; } = 0; // car number

    internal int SampleRate { get; private set; } = 0; // samples per second

    /// <summary>
    /// Returns "" when WinTax has no enum entries. Otherwise it registers a VTab whose Id is the
    /// channel name, with "&lt;Unknown&gt;" as Default, and returns that Id.
    /// </summary>
    private static string GetVTabId(DcpConfigEx dcpConfig, string? name, TEnumEntryArray winTaxEnum)
    {
        if ((winTaxEnum.EnumConfigurations?.Length ?? 0) == 0)
            return "";

        VTab vtab = new()
        {
            Id = name!,
            Name = name,
            Entries = [.. winTaxEnum.EnumConfigurations!.Cast<TEnumEntry>().Select(entry => new VTab.Entry { Text = entry.Text, Value = entry.Value })],
            Default = "<Unknown>"
        };
        dcpConfig.VTabs.Add(vtab);
        return name!;
    }

    /// <summary>
    /// E.g. ValueN1 10, Values[3] and Values[4] NaN, Values[5] 16: i is 5 and the result is 10 +
    /// 6/3 = 12. With no valid value before SampleCount, ValueN1 is returned.
    /// </summary>
    public float GetActualValue(int sample)
    {
        float value = Values[sample];
        if (!float.IsNaN(value))
            return value;

        // Start search at next sample
        int i;
        for (i = sample + 1; i < SampleCount; i++)
            if (!float.IsNaN(Values[i]))
                break;
        // last sample reached ?
        if (i < SampleCount)
            // interpolate using last valid actual value and next valid value
            return ValueN1 + ((Values[i] - ValueN1) / (i - sample + 1));
        return ValueN1;
    }

    #endregion
}
