/*
 * Returns the first custom attribute of type T on a type, or null when it has none.
 */
using System.Linq;

namespace System {
  public static class TypeExtension {
    public static T GetAttribute<T>(this Type type, bool inherit = false) where T : Attribute {
      return type.GetCustomAttributes(typeof(T), inherit).Cast<T>().FirstOrDefault();
    }
  }
}
