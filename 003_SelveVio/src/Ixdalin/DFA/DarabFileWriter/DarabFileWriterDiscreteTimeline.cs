/*
 * Maps the PID blocks of the recording onto timelines. A discrete timeline owns one channel for
 * its time values. Timestamps are divided down to that channel's resolution and stored through the
 * channel as raw integers, and sample data passes straight through to the channel. The writer
 * calls Begin and End on the shared base type.
 */
using Ixdalin.Types.DCP;
using System;

namespace Ixdalin.DFA.DarabFileWriter
{
    abstract class DarabFileWriterTimeline
    {
        /// <summary>
        /// The PID and DCP block definitions this timeline stands for; the writer reads the PID
        /// block id from here to link new channels to it.
        /// </summary>
        internal sPIDBlockDefinition PIDBlockDef;
        internal sDCPBlockDefinition DCPBlockDef;

        internal virtual void Begin()
        {
        }

        internal virtual void End()
        { 
        }

    }

    class DarabFileWriterDiscreteTimeline : DarabFileWriterTimeline, IDarabFileWriterTimeline
    {
        DarabFileWriterChannel Channel;

        /// <summary>
        /// Timestamp ticks per stored step of the time channel; timestamps are divided by it before
        /// they are stored.
        /// </summary>
        long TimestampDivisor;

        internal DarabFileWriterDiscreteTimeline(DarabFileWriterV2 writer, sPIDBlockDefinition pidBlockDef, sDCPBlockDefinition dcpBlockDef, sChannelDefinition channelDef)
        {
            PIDBlockDef = pidBlockDef;
            DCPBlockDef = dcpBlockDef;

            // Uses an existing time channel: the divisor is the timestamp resolution times the
            // channel gain, cut to an integer. For example, a gain of 0.001 seconds per step makes
            // the divisor the number of timestamp ticks in one millisecond.
            TimestampDivisor = (int)(Timestamp.ResolutionDbl * channelDef.Gain);
            Channel = writer.CreateChannel(channelDef, this) as DarabFileWriterChannel;
        }

        internal DarabFileWriterDiscreteTimeline(DarabFileWriterV2 writer, sPIDBlockDefinition pidBlockDef, sDCPBlockDefinition dcpBlockDef, DarabDataType dataType, uint bitCount)
        {
            PIDBlockDef = pidBlockDef;
            DCPBlockDef = dcpBlockDef;

            sChannelDefinition channelDef = new();
            channelDef.Name = $"Time-{PIDBlockDef.Id+1}";
            channelDef.Unit = "s";
            channelDef.DataType = dataType;
            channelDef.BitCount = bitCount;
            // With the gain set to the reciprocal of the ticks per second, a raw value times the
            // gain gives seconds; e.g. 1000 ticks per second give a gain of 0.001.
            channelDef.Gain = 1.0 / pidBlockDef.TimestampResolution;
            channelDef.ViewMin = 0;
            channelDef.ViewMax = double.MaxValue;

            // Integer division; it gives a whole divisor only when the block resolution divides
            // Timestamp.Resolution evenly.
            TimestampDivisor = (int)(Timestamp.Resolution / pidBlockDef.TimestampResolution);

            Channel = writer.CreateChannel(channelDef, this) as DarabFileWriterChannel;
        }

        internal override void Begin()
        {
            Channel.Begin();
        }

        internal override void End()
        {
            Channel.End();
        }
        public void AppendBytes(Span<byte> data)
        {
            Channel.AppendBytes(data);
        }

        public void AppendRawData(ulong rawData)
        {
            Channel.AppendRawData(rawData);
        }

        public void AppendTimestamp(Timestamp timestamp)
        {
            // Integer division truncates, so timestamps within the same step store the same raw
            // value.
            Channel.AppendRawData((ulong)(timestamp.Time / TimestampDivisor));
        }

        public void AppendRawDatas(ulong[] rawDatas)
        {
            Channel.AppendRawDatas(rawDatas);
        }

        public void AppendTimestamps(Timestamp[] timestamps)
        {
            foreach (Timestamp timestamp in timestamps)
            {
                AppendTimestamp(timestamp);
            }
        }
    }
}
