namespace SelveVio
{
  /// <summary>
  /// Public read-only view of a decoder, stream or lap property; leaves have no children.
  /// </summary>
  public interface Property
  {
    string Name { get; }
    PropertyType PropertyType { get; }
    DataType DataType { get; }
    byte[] Data { get; }
    object Value => null;
    string Unit { get; }
    bool HasChildren => false;
    Property[] Children => null;
    Property GetProperty(string name) => null;
  }
}
