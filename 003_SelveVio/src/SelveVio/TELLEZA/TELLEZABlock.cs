using Ixdalin.DFA;
using Ixdalin.Tools;
using System;
using SelveVio.DLS;
using SelveVio.Telemetry;

namespace SelveVio.TELLEZA
{
    internal class TELLEZABlock : WdsFM40Block, ICompletePreviousLapData
    {
        internal DateTime RealtimeLastUtc;
        /// <summary>
        /// The last and previous raw timestamps give the sample interval used by the speed
        /// integration.
        /// </summary>
        internal UInt32 TimestampLast;
        internal UInt32 TimestampPrev;
        internal tLapData PreviousLapData;

        /// <summary>
        /// The previous lap stays open for this block until a sample reaches its end time (see
        /// TELLEZAStream.AppendData); a lap still open from before is closed for this block now.
        /// </summary>
        public void SetLapData(tLapData previous, tLapData current)
        {
            PreviousLapData?.DecrementPidBlocksInLap();
            PreviousLapData = previous;
        }
    }
}
