/*
 * Read-only view of a block's id, its block count and its data count.
 */
namespace SelveVio
{
  public interface Block
  {
    int Id { get; }

    int BlockCount { get; }

    int BlockDataCount { get; }
  }
}
