/*
 * Change callback that carries the TraceableObject sender, the property name and the new value.
 */
#nullable disable
namespace SelveVio
{
  internal delegate void PropertyChangedDelegate(
    TraceableObject sender,
    string propertyName,
    object newValue);
}
