namespace TelDSTClient4.Net
{
    using System.Runtime.InteropServices;

    /// <summary>
    /// Newest data-flow version: ITelDSTDataFlow9 plus the table, frame and lap state properties, whose
    /// DispIds fill the gaps left in the numbering of the older versions. No registered COM class is
    /// known for it, so it is a managed interface that the stand-in TelDSTDataFlow10Class implements.
    /// </summary>
    public interface ITelDSTDataFlow10 : ITelDSTDataFlow9
    {
        /// <summary>Number of channels in the current channel table.</summary>
        [DispId(6)] int ChanCount { get; }
        /// <summary>Frames (0.05 s each) acquired since the start.</summary>
        [DispId(7)] int TotalFrames { get; }
        [DispId(8)] int LapCount { get; }
        /// <summary>Time elapsed in the current lap, in ns.</summary>
        [DispId(9)] double LapTime_ns { get; }
        /// <summary>Nonzero once the channel table has been received.</summary>
        [DispId(10)] int TableAcquired { get; }
        /// <summary>Nonzero when the channel table changed since it was last read.</summary>
        [DispId(11)] int TableChanged { get; }
        /// <summary>eAcqisitionStatus bits.</summary>
        [DispId(42)] int AcquisitionStatusBitmask { get; }
    }
}
