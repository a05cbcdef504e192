namespace SelveVio.Telemetry
{
    /// <summary>
    /// A channel of a block, materialized from its DCP channel definition.
    /// </summary>
    internal class Channel : ChannelBase, IChannel
    {
        internal Channel(sChannelDefinition channelDef) : base(channelDef) { }

        /// <summary>
        /// The block's time channel, appended after the block's payload.
        /// </summary>
        internal bool IsTimeChannel { get; set; }

        /// <summary>
        /// Starts a recording with no samples.
        /// </summary>
        internal virtual void Initialize()
        {
            ChannelDef.Samples = 0;
            lock (ChannelDef.Clusters)
                ChannelDef.Clusters.Clear();
        }
    }
}
