using System;
using System.Linq;

namespace SelveVio.ExternalTelemetry.WinTax;

partial class WinTaxDataSource
{
    /// <summary>
    /// Reads the samples each sample group has not forwarded yet from its channels and raises one
    /// DataReceived per sample. While more data is expected, the last BackFillDelay seconds wait,
    /// as missing (NaN) samples may still be filled in; NaN samples are interpolated.
    /// </summary>
    void GetAndForwardChannelValues(WinTaxDataFlow dataFlow, bool moreDataExpected)
    {
        foreach (SampleGroup sampleGroup in DcpConfig.SampleGroups)
        {
            var channels = sampleGroup.Channels.Cast<ChannelDefinition>().ToArray();
            double seconds = dataFlow.TotalFrames * WinTaxDataFlow.DST_FRAME_RATE_S - (moreDataExpected ? Car.BackFillDelay : 0) - (double)sampleGroup.FirstTimeStamp;
            int first = sampleGroup.TotalSamples;
            int last = (int)(seconds * channels[0].SampleRate) - 1;
            if (last < first) continue;

            int count = last - first + 1;
            foreach (var channel in channels)
            {
                if (channel.Values.Length < count) channel.Values = new float[count];
                object data = channel.Values, status = channel.Status;
                channel.Channel!.GetValues2(first, last, ref data, count, out int numSamples, ref status);
                channel.Values = (float[])data;
                channel.SampleFirst = first;
                channel.SampleCount = numSamples;
                count = Math.Min(count, numSamples);
            }

            for (int i = 0; i < count; i++)
            {
                sampleGroup.SetTimestamp((double)sampleGroup.FirstTimeStamp + (double)(first + i) * sampleGroup.SamplePeriod.Time / tTimestamp.ResolutionDbl);
                foreach (var channel in channels)
                {
                    channel.ValueN1 = channel.GetActualValue(i);
                    channel.SetValue(sampleGroup.Data, channel.ValueN1);
                }
                DataReceived?.Invoke(this, sampleGroup);
            }
            sampleGroup.TotalSamples += count;
        }
    }
}
