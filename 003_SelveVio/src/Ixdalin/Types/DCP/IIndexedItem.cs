#nullable disable
namespace Ixdalin.Types.DCP
{
  internal interface IIndexedItem
  {
    /// <summary>
    /// Implemented by items that expose a uint identifier.
    /// </summary>
    uint Id { get; }
  }
}
