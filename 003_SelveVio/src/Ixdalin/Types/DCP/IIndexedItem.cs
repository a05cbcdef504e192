/*
 * Anything that is identified by an unsigned integer Id.
 */
#nullable disable
namespace Ixdalin.Types.DCP
{
  public interface IIndexedItem
  {
    uint Id { get; }
  }
}
