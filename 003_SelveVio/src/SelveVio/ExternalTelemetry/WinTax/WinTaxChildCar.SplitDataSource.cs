using System.Collections.Generic;
using System.Linq;

namespace SelveVio.ExternalTelemetry.WinTax;

public partial class WinTaxChildCar : ICar
{
    partial class WinTaxSplitDataSource
    {
        /// <summary>
        /// Each sample group of the sub-stream takes its channels from one master sample group: the
        /// master's record is copied into it (timestamp and the master offset of every channel) and
        /// forwarded to this car.
        /// </summary>
        void DataSource_DataReceived(object? sender, DataReceivedEventArgs e)
        {
            var dcpConfig = Car.DcpGeneric as DcpConfigEx;
            if (dcpConfig == null) return;
            if (DcpConfig != dcpConfig)
            {
                DcpConfig = dcpConfig;
                MasterSampleGroupIdMap = DcpConfig.SampleGroups.Cast<SampleGroup>().ToDictionary(g => ((ChannelDefinition)g.Channels[0]).MasterDef!.SampleGroupId);
            }
            if (!MasterSampleGroupIdMap.TryGetValue((int)e.PIDBlockId, out var sampleGroup)) return;

            int offset = (int)sampleGroup.Timestamp.RecordingOffset;
            e.Data.AsSpan(offset, sizeof(uint)).CopyTo(sampleGroup.Data.AsSpan(offset));
            foreach (ChannelDefinition channel in sampleGroup.Channels)
                e.Data.AsSpan((int)channel.MasterDef!.RecordingOffset, sizeof(float)).CopyTo(sampleGroup.Data.AsSpan((int)channel.RecordingOffset));
            DataReceived?.Invoke(this, sampleGroup);
        }
    }
}
