/*
 * ToObject fills a struct or a layout class from bytes through Marshal, GetBytes does the reverse,
 * and the span overload copies its slice to an array first.
 */
using System.Runtime.InteropServices;

namespace Ixdalin.Types
{
  /// <summary>
  /// Marshals packed structs (and class-layout objects) from and to raw bytes.
  /// </summary>
  public static class Extract
  {
    public static unsafe object ToObject(Type type, byte[] data, int offset, int length)
    {
      int size = Marshal.SizeOf(type);
      // E.g. a 6-byte blob for an 8-byte struct is read with its last 2 bytes zero; longer input
      // reads only size bytes.
      if (length < size)
      {
        // A short blob is zero-padded up to the struct size.
        var padded = new byte[size];
        Array.Copy(data, offset, padded, 0, length);
        data = padded;
        offset = 0;
      }
      fixed (byte* p = &data[offset])
      {
        if (type.IsValueType)
          return Marshal.PtrToStructure((IntPtr)p, type);
        // A class type needs a public parameterless constructor; the new object is then filled in
        // place.
        object result = Activator.CreateInstance(type);
        Marshal.PtrToStructure((IntPtr)p, result);
        return result;
      }
    }

    public static unsafe byte[] GetBytes(object value)
    {
      var data = new byte[Marshal.SizeOf(value)];
      fixed (byte* p = data)
        Marshal.StructureToPtr(value, (IntPtr)p, false);
      return data;
    }

    public static void ToObject<T>(this Span<byte> data, int offset, int length, out T value) where T : struct
    {
      value = (T)ToObject(typeof(T), data.Slice(offset, length).ToArray(), 0, length);
    }
  }

  internal class ConverterException : Exception
  {
    public ConverterExceptionCode Code { get; }

    public ConverterException(ConverterExceptionCode code) : base("Conversion failed: " + code)
    {
      Code = code;
    }
  }
}
