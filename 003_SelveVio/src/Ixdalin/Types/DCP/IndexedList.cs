namespace Ixdalin.Types.DCP
{
  /// <summary>
  /// List of DCP items numbered from Base on (channels and DCP blocks from 1, PID blocks from 0).
  /// </summary>
  public class IndexedList<T> : List<T> where T : IIndexedItem
  {
    public uint Base { get; }

    public IndexedList() { }

    public IndexedList(uint firstId) => Base = firstId;

    public uint NextId => (uint)(Base + Count);

    public T find(uint id) => Find(item => item.Id == id);
  }
}
