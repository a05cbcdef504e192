/*
 * Holds block data for highspeed DLS blocks, where one payload carries several samples per
 * channel. A parent built with childrenCount > 0 creates that many children for the same block,
 * numbered 0 to childrenCount - 1. Set copies the payload into the parent and then into every
 * child. Each instance decodes channel values at its own highspeed index on the first read after
 * Set, and shifts its timestamp by that index.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Ixdalin.DFA;
using Ixdalin.Types.DCP;
using Ixdalin.Types.MSB;

namespace SelveVio.DLS
{
  class DLSHighspeedBlockData : BlockData, IWdsBlock
  {
    private DLSBlock Block;
    private byte[] _PayloadData;
    private double[] _Values;
    private bool _ValuesValid;
    private int _HighspeedIndex;
    /// <summary>
    /// Stays null for children and for parents built with childrenCount 0. When set, it holds
    /// DLSHighspeedBlockData instances that Set refreshes.
    /// </summary>
    internal BlockData[] Children;

    #region IWdsBlock impl

    public uint Id => (uint)Block.Id;

    public SampleIndexType Samples => (SampleIndexType)Block.BlockDataCount;

    public int RawLength => Block.PayloadSize;

    public ReadOnlySpan<byte> ReadOnlyBuffer => PayloadData;

    public Span<byte> Buffer => PayloadData;

    IWdsChannel[] IWdsBlock.WdsChannels => Block.Channels.Cast<IWdsChannel>().ToArray();

    #endregion // IWdsBlock impl

    /// <summary>
    /// Children are created with childrenCount 0, so the tree is at most two levels deep. On a new
    /// instance the null checks always allocate, sized to block.Size and the block's channel count.
    /// </summary>
    public DLSHighspeedBlockData(DLSBlock block, uint childrenCount, int highspeedIndex)
    {
      Block = block;
      if (_PayloadData == null || _PayloadData.Length != block.Size)
        _PayloadData = new byte[block.Size];
      if (_Values == null || _Values.Length != block._Channels.Count)
        _Values = new double[block._Channels.Count];
      _HighspeedIndex = highspeedIndex;
      if (childrenCount > 0)
      {
        Children = new DLSHighspeedBlockData[childrenCount];
        for (int high = 0; high < Children.Length; ++high)
          Children[high] = new DLSHighspeedBlockData(block, 0, high);
      }
    }

    internal void Set(Span<byte> data)
    {
      _ValuesValid = false;
      data.CopyTo(_PayloadData);
      // Children get the parent's copied buffer rather than the caller's span, so all indices
      // decode the same payload.
      if (Children != null)
        foreach (var child in Children.Cast<DLSHighspeedBlockData>())
          child.Set(_PayloadData);
    }

    #region BlockData impl

    public byte[] PayloadData => _PayloadData; // Daten der Payload
    /// <summary>
    /// The index scales TimestampFrequency. Example: index 3 with TimestampFrequency 0.001 gives
    /// the block time-channel value plus 0.003.
    /// </summary>
    public double TimeStamp => Block.Stream.TimeChannel.GetValue(_PayloadData) + _HighspeedIndex * Block.TimestampFrequency; // Zeitstempel des Teilblocks (see DCP Definition)
    public double[] Values
    {
      get
      {
        if (!_ValuesValid)
        {
          for (int i = 0; i < _Values.Length; ++i)
            _Values[i] = Block._Channels[i].GetValue(_PayloadData, _HighspeedIndex);
          _ValuesValid = true;
        }
        return _Values;
      }
    }
    BlockData[] BlockData.Children => Children;

    #endregion
  }
}
