/*
 * Keeps a copy of one decoded DLS block's payload and exposes it as BlockData (timestamp, channel
 * values) and as IWdsBlock (id, sample count, raw buffer, channels). Set refills the buffer and
 * marks the values stale. On the first read after each Set, Values decodes every channel and
 * caches the result.
 */
using System;
using System.Linq;
using Ixdalin.DFA;
using Ixdalin.Types.DCP;
using Ixdalin.Types.MSB;

namespace SelveVio.DLS
{
  class DLSBlockData : BlockData, IWdsBlock
  {
    /// <summary>
    /// Current block; Set reallocates buffers only when a different block instance is passed.
    /// </summary>
    private DLSBlock Block;
    private byte[] _PayloadData;
    private double[] _Values;
    /// <summary>
    /// While false, the next Values read decodes all channels of Block from the payload into
    /// _Values.
    /// </summary>
    private bool _ValuesValid;

    #region IWdsBlock impl

    public uint Id => (uint)Block.Id;

    public SampleIndexType Samples => (SampleIndexType)Block.BlockDataCount;

    public int RawLength => Block.PayloadSize;

    public ReadOnlySpan<byte> ReadOnlyBuffer => PayloadData;

    public Span<byte> Buffer => PayloadData;

    IWdsChannel[] IWdsBlock.WdsChannels => Block.Channels.Cast<IWdsChannel>().ToArray();

    #endregion // IWdsBlock impl

    internal void Set(DLSBlock block, Span<byte> dataPtr)
    {
      _ValuesValid = false;
      if (Block != block)
      {
        // A buffer is reallocated only if its length differs from the new block's size or channel
        // count; dataPtr must not be longer than block.Size, or CopyTo throws.
        if (_PayloadData == null || _PayloadData.Length != block.Size)
          _PayloadData = new byte[block.Size];
        if (_Values == null || _Values.Length != block._Channels.Count)
          _Values = new double[block._Channels.Count];
      }
      Block = block;
      dataPtr.CopyTo(_PayloadData);
    }

    #region BlockData impl

    public byte[] PayloadData => _PayloadData; // Daten der Payload

    internal uint InternalTimeStamp => ByteOrderHelper.Swap(BitConverter.ToUInt32(_PayloadData, 0)); // Zeitstempel des Teilblocks in native smallendian

    public double TimeStamp => Block.Stream.TimeChannel.GetValue(_PayloadData); // Zeitstempel des Teilblocks (see DCP Definition)

    public double[] Values
    {
      get
      {
        if (!_ValuesValid)
        {
          for (int i = 0; i < _Values.Length; ++i)
            _Values[i] = Block._Channels[i].GetValue(PayloadData);
          _ValuesValid = true;
        }
        return _Values;
      }
    }

    BlockData[] BlockData.Children => null;

    #endregion
  }
}
