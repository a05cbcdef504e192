/*
 * Base class for one decoded data stream, keyed by a stream ident and a DCP ident and given a
 * sequential id for log messages. Subclasses supply the blocks, channels, properties, timestamp
 * resolution and decoder state. They report data and lap boundaries through the Raise helpers.
 * Those helpers catch and log any exception thrown by a handler, so it never reaches the decoding
 * caller. Dispose writes per-block statistics to the log. ActiveStreamChangedEventArgs carries the
 * stream that was active before a switch.
 */
using System;
using Ixdalin.Tools;

namespace SelveVio
{
    public abstract class DecodedStream
    {
        /// <summary>
        /// Shared by all instances. Each constructor pre-increments it, so the first stream created
        /// is numbered 1.
        /// </summary>
        private static uint LastId = 0;

        internal uint Ident;
        internal UInt64 DcpIdent;
        /// <summary>
        /// Starts at construction time. It is internal so that other code can advance it as data
        /// arrives.
        /// </summary>
        internal DateTime LastReceiveTimeUtc = DateTime.UtcNow;
        private uint Id; // for logging only
        /// <summary>
        /// Backing counters for BlockCount and BlockDataCount. They are internal so that decoding
        /// code can increment them directly.
        /// </summary>
        internal int _BlockCount = 0;
        internal int _BlockDataCount = 0;

        protected DecodedStream(uint streamIdent, UInt64 dcpIdent)
        {
            this.Id = ++LastId;
            this.Ident = streamIdent;
            this.DcpIdent = dcpIdent;
            Logging.Write($"Stream.New - "+
                $"Stream #{Id}");
        }

        /// <summary>
        /// Logs a header row, the totals, then one row per block; the widths 10 and 14 keep the
        /// columns aligned. An exception, for example from a subclass's Blocks getter, is logged
        /// instead of thrown, so the final disposal message is always written.
        /// </summary>
        internal virtual void Dispose()
        {
            try
            {
                Logging.Write($"Stream statistics - "+
                    $"Stream #{Id} - Block - BlockCount - BlockDataCount");
                Logging.Write($"Stream statistics - "+
                    $"Stream #{Id} - Total - {BlockCount,10} - {BlockDataCount,14}");
                foreach (Block block in this.Blocks)
                {
                    Logging.Write($"Stream statistics - "+
                        $"Stream #{Id} - {block.Id,5} - {block.BlockCount,10} - {block.BlockDataCount,14}");
                }
            }
            catch (Exception ex)
            {
                Logging.Write("Stream.Disposed", ex, true);
            }
            Logging.Write($"Stream.Dispose - Stream #{Id} disposed");
        }

        internal event EventHandler<BlockReceivedEventArgs> BlockReceived;
        internal event EventHandler<LapEventArgs> BeginOfLap;
        internal event EventHandler<LapEventArgs> EndOfLap;

        /// <summary>
        /// Any exception from a BlockReceived handler is logged and swallowed, so one failing
        /// subscriber does not abort the caller.
        /// </summary>
        internal void RaiseBlockReceived(Block block, BlockData[] blockData)
        {
            try
            {
                var args = new BlockReceivedEventArgs(block, blockData);
                BlockReceived?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logging.Write("Stream.RaiseBlockReceived", ex, true);
            }
        }

        /// <summary>
        /// The lap is logged before the handlers run. A begin-of-lap event always carries null
        /// Properties, because lap properties are only known at the end of the lap.
        /// </summary>
        protected void RaiseBeginOfLap(int outing, int absoluteLap, int userOuting, int userLap, double lapTriggerTime, double lapTime)
        {
            Logging.Write($"BeginOfLap - "+
                $"Stream #{Id} - Lap {outing}-{absoluteLap} - UserLap {userOuting}-{userLap} - LapTriggerTime {lapTriggerTime} - LapTime {lapTime}");
            try
            {
                var args = new LapEventArgs(lapTriggerTime, outing, absoluteLap, userOuting, userLap, lapTime, null);
                BeginOfLap?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logging.Write("Stream.RaiseBeginOfLap", ex, true);
            }

        }

        /// <summary>
        /// Same flow as RaiseBeginOfLap, except that the given lap properties are passed on to the
        /// handlers.
        /// </summary>
        protected void RaiseEndOfLap(int outing, int absoluteLap, int userOuting, int userLap, double lapTriggerTime, double lapTime, Property[] properties)
        {
            Logging.Write($"EndOfLap - "+
                $"Stream #{Id} - Lap {outing}-{absoluteLap} - UserLap {userOuting}-{userLap} - "+
                $"LapTriggerTime {lapTriggerTime} - LapTime {lapTime}");
            try
            {
                var args = new LapEventArgs(lapTriggerTime, outing, absoluteLap, userOuting, userLap, lapTime, properties);
                EndOfLap?.Invoke(this, args);
            }
            catch (Exception ex)
            {
                Logging.Write("Stream.RaiseEndOfLap", ex, true);
            }
        }

        internal int BlockCount => this._BlockCount;
        internal int BlockDataCount => this._BlockDataCount;

        /// <summary>
        /// Carries the block that was received together with its decoded data entries.
        /// </summary>
        internal class BlockReceivedEventArgs : System.EventArgs
        {
            public Block Block { get; private set; }
            public BlockData[] Data { get; private set; }

            internal BlockReceivedEventArgs(Block block, BlockData[] data)
            {
                this.Block = block;
                this.Data = data;
            }
        }

        internal class LapEventArgs : System.EventArgs
        {
            public int Outing { get; private set; }
            public int Lap { get; private set; }

            public int UserOuting { get; private set; }

            public int UserLap { get; private set; }

            /// <summary>
            /// Unlike the other members, this setter is internal, so code in the assembly can
            /// adjust the trigger time after the args are built.
            /// </summary>
            public double LapTriggerTime { get; internal set; }
            public double LapTime { get; private set; }

            public Property[] Properties { get; private set; }

            /// <summary>
            /// The absoluteLap argument is stored as Lap; the user outing and lap numbers are kept
            /// separately.
            /// </summary>
            internal LapEventArgs(double lapTriggerTime, int outing, int absoluteLap, int userOuting, int userLap, double lapTime, Property[] properties)
            {
                this.LapTriggerTime = lapTriggerTime;
                this.Outing = outing;
                this.Lap = absoluteLap;
                this.UserOuting = userOuting;
                this.UserLap = userLap;
                this.LapTime = lapTime;
                this.Properties = properties;
            }
        }

        internal void RaiseNotify(Property property)
        {
        }

        internal void RaiseNotify(string propertyName)
        {
        }

        /// <summary>
        /// Enumerated by Dispose to write the per-block statistics.
        /// </summary>
        public abstract Block[] Blocks { get; }
        public abstract Channel[] Channels { get; }
        public abstract Property[] Properties { get; }
        public abstract double TimeStampResolution { get; }
        public abstract DecoderState CurrentState { get; }
    }

    public class ActiveStreamChangedEventArgs : System.EventArgs
    {
        public DecodedStream PreviousStream { get; private set; }

        internal ActiveStreamChangedEventArgs(DecodedStream prevStream)
        {
            this.PreviousStream = prevStream;
        }
    }
}
