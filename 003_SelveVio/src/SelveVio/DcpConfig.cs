/*
 * Extends the generic DCP configuration with helpers that create block pairs, pack channels into
 * blocks and keep channel ids contiguous. Whole configurations are copied by serializing into a
 * memory stream and deserializing into this instance. SynchronizeAndSerialize copies per-channel
 * Samples under a caller-supplied lock, then serializes to bytes. ChannelBase narrows a channel's
 * width from its recording mask and maps between sample indices and byte offsets.
 */
using System.Collections.Generic;
using System.IO;
using Ixdalin.Tools;
using Ixdalin.Types.DCP;
using AttributeSerializer;

namespace SelveVio
{
  internal class DcpConfig : DcpConfigTemplate<sChannelDefinition, sPIDBlockDefinition, sDCPBlockDefinition>
  {
    /// <summary>
    /// The DCP block id is count + 1 while the PID block number is count, so with two blocks
    /// present the new pair gets id 3 and number 2.
    /// </summary>
    internal sPIDBlockDefinition CreateGenericBlockDef(string description)
    {
      var dcpBlockDef = new sDCPBlockDefinition()
      {
        DcpBlockId = (uint)this.DCPBlockDefinitions.Count + 1,
        Description = description,
      };

      var pidBlockDef = new sPIDBlockDefinition()
      {
        DcpBlockId = dcpBlockDef.Id,
        PidBlockNr = (uint)this.PIDBlockDefinitions.Count,
        PidBlockSize = 0
      };

      this.DCPBlockDefinitions.Add(dcpBlockDef);
      this.PIDBlockDefinitions.Add(pidBlockDef);

      return pidBlockDef;
    }

    internal void AddGenericChannels(sPIDBlockDefinition blockDef, sChannelDefinition[] channelDefs)
    {
      foreach (var channelDef in channelDefs)
      {
        channelDef.Id = this.Channels.NextId;
        channelDef.RecordingPidBlockNr = blockDef.Id;
        // Channels are packed back to back: each starts at the block's current size, which then
        // grows by its byte size, so two 2-byte channels in a fresh block sit at offsets 0 and 2.
        channelDef.RecordingOffset = blockDef.PidBlockSize;
        blockDef.PidBlockSize += channelDef.BitCount.ToByteSize();
        this.Channels.Add(channelDef);
      }
    }

    internal void RemoveChannel(sChannelDefinition channel)
    {
      // Removing first matters: the removed channel keeps its old Id, which the loops below use as
      // the pivot, e.g. removing id 3 from ids 1 to 5 turns 4 and 5 into 3 and 4.
      this.Channels.Remove(channel);

      foreach (var ch in this.Channels)
      {
        if (ch.Id >= channel.Id)
        {
          ch.Id--;
        }
      }

      foreach (var grp in this.ChannelGroups)
      {
        // References to the removed channel are dropped; the others are shifted the same way so
        // they keep pointing at the same channels.
        grp.ChannelIds.RemoveAll(id => id == channel.Id);
        for (var i = 0; i < grp.ChannelIds.Count; i++)
        {
          if (grp.ChannelIds[i] > channel.Id)
          {
            grp.ChannelIds[i]--;
          }
        }
      }
    }

    internal void CopyFrom(DcpConfig dcpConfig)
    {
      // Round-trips the other config through the serializer into this instance.
      using (var stream = new MemoryStream())
      {
        using (var writer = new Writer(stream))
        {
          writer.Serialize(dcpConfig);
          stream.Position = 0;
        }

        using (var reader = new Reader(stream))
        {
          reader.Deserialize(this);
        }
      }
    }

    internal void CopyFrom(Ixdalin.Types.DCP.DcpConfig dcpConfig)
    {
      using (var stream = new MemoryStream())
      {
        using (var writer = new Writer(stream))
        {
          writer.Serialize(dcpConfig);
        }
        stream.Position = 0;
        using (var reader = new Reader(stream))
        {
          reader.Deserialize(this);
        }
      }
    }

    /// <summary>
    ///  Synchronize this DCP config with a new one and serialize the new config
    /// </summary>
    /// <typeparam name="T"> Derived class</typeparam>
    /// <param name="dcpConfig">New DCP config containing all the configuration changes</param>
    /// <param name="dcpConfigSync">Object used for locking</param>
    /// <returns>Returns serialized byte array</returns>
    internal byte[] SynchronizeAndSerialize<T>(T dcpConfig, object dcpConfigSync) where T : DcpConfig
    {
      lock (dcpConfigSync)
      {
        // Indexes this config's Channels by the source's count, so this config needs at least as
        // many channels; serialization below runs after the lock is released.
        for (int i = 0; i < dcpConfig.Channels.Count; i++)
        {
          Channels[i].Samples = dcpConfig.Channels[i].Samples;
        }
      }
      using (var stream = new MemoryStream())
      {
        using (var writer = new Writer(stream, serializeDefaults: false))
        {
          writer.Serialize(this);
        }
        // ToArray returns only the written data, not the rest of the internal buffer.
        return stream.ToArray();
      }
    }
  }

  /// <summary>
  /// Wraps one channel definition and delegates raw and physical value access to it.
  /// </summary>
  internal class ChannelBase
  {
    public sChannelDefinition ChannelDef { get; private set; }

    public readonly uint BitSize;

    protected ChannelBase(sChannelDefinition channelDef)
    {
      this.ChannelDef = channelDef;
      this.BitSize = this.ChannelDef.BitCount;

      if (this.BitSize >= 8)
      {
        // From 8 bits up, a mask covering exactly the low BitSize bits selects the whole value and
        // is cleared, e.g. BitCount 16 gives -1 >>> 16 = 0xFFFF.
        if ((int)this.ChannelDef.RecordingMask == -1 >>> (32 - (int)this.BitSize))
        {
          this.ChannelDef.RecordingMask = 0;
        }
      }

      if (this.ChannelDef.RecordingMask != 0)
      {
        // A remaining mask sets BitSize to the smallest power of two holding its set bits, e.g.
        // mask 0x70 has 3 bits, giving 4.
        int nbOfBitsSet = 0;
        for (var i = this.ChannelDef.RecordingMask; i != 0; i >>= 1)
        {
          if ((i & 1) != 0) nbOfBitsSet++;
        }

        this.BitSize = 1;
        while (nbOfBitsSet > this.BitSize)
        {
          this.BitSize *= 2;
        }
      }
    }

    public ulong GetRawData(System.ReadOnlySpan<byte> data)
    {
      return this.ChannelDef.GetRawData(data);
    }

    public void PutRawData(System.Span<byte> data, ulong rawData)
    {
      this.ChannelDef.PutRawData(data, rawData);
    }
    public double GetValue(System.ReadOnlySpan<byte> data)
    {
      return this.ChannelDef.GetPhysicalValue(data);
    }

    public void PutValue(System.Span<byte> data, double value)
    {
      this.ChannelDef.PutPhysicalValue(data, value);
    }

    public ulong ValueToRawData(double value)
    {
      return this.ChannelDef.ValueToRawData(value);
    }

    public static ulong GetRawData(System.ReadOnlySpan<byte> data, sChannelDefinition channelDef)
    {
      return channelDef.GetRawData(data);
    }

    public static double GetPhysicalValue(System.ReadOnlySpan<byte> data, sChannelDefinition channelDef)
    {
      return channelDef.GetPhysicalValue(data);
    }

    public static ulong PhysicalToRawData(double value, sChannelDefinition channelDef)
    {
      return channelDef.ValueToRawData(value);
    }

    public static void PutRawData(System.Span<byte> data, sChannelDefinition channelDef, ulong rawData)
    {
      channelDef.PutRawData(data, rawData);
    }

    public static uint OffsetForSample(uint bitSize, Ixdalin.DFA.SampleIndexType sampleIndex)
    {
      // Below 8 bits samples are bit-packed, so 4 bits at sample 5 give 20 / 8 = 2; otherwise
      // samples take whole bytes, so 12 bits at sample 5 give 10. The ulong product avoids 32-bit
      // overflow.
      if (bitSize < 8)
      {
        return (uint)((ulong)(uint)sampleIndex * bitSize / 8);
      }
      else
      {
        return (uint)((ulong)(uint)sampleIndex * ((bitSize + 7) / 8));
      }
    }

    public static Ixdalin.DFA.SampleIndexType SampleFromOffset(uint bitSize, long offset)
    {
      // Inverse of OffsetForSample, e.g. 4 bits at offset 2 give sample 4.
      if (bitSize < 8)
      {
        return (Ixdalin.DFA.SampleIndexType)(offset * 8 / (long)bitSize);
      }
      else
      {
        return (Ixdalin.DFA.SampleIndexType)(offset / (long)((bitSize + 7) / 8));
      }
    }

    public static Ixdalin.DFA.SampleIndexType SampleFromOffset(uint bitSize, ulong offset)
    {
      if (bitSize < 8)
      {
        return (Ixdalin.DFA.SampleIndexType)(offset * 8 / bitSize);
      }
      else
      {
        return (Ixdalin.DFA.SampleIndexType)(offset / ((bitSize + 7) / 8));
      }
    }
  }
}
