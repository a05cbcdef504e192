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
    }
}
