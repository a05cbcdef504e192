/*
 * Property scopes: decoder, stream, lap and beacon, numbered 0 to 3.
 */
#nullable disable
namespace SelveVio
{
  public enum PropertyType
  {
    Decoder,
    Stream,
    Lap,
    Beacon,
  }
}
