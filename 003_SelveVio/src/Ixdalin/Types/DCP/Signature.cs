using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Ixdalin.Types.DCP
{
  /// <summary>
  /// Password block of a DCP, a data file or a protected stream: an ident, the hint in clear text
  /// and the scrambled password, each text zero-padded (Latin-1, one byte per character).
  /// All zero means no protection.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  public unsafe struct SignatureStruct
  {
    public const int PasswordHintSize = 64;
    public const int PasswordSize = 32;
    public const int StructSize = 4 + PasswordHintSize + PasswordSize;
    internal const uint SignatureIdent = 0x31474953; // "SIG1"

    public uint Ident;
    public fixed byte PasswordHint[PasswordHintSize];
    public fixed byte Password[PasswordSize];
  }

  /// <summary>
  /// Builds the password block in the given buffer (StructSize bytes).
  /// </summary>
  public class Signature
  {
    private readonly byte[] Data;

    public string PasswordHint { get; set; } = "";
    public string Password { get; set; } = "";

    /// <summary>
    /// With decode the hint and password are read from the buffer.
    /// </summary>
    public Signature(byte[] data, bool decode)
    {
      Data = data;
      if (decode && SignatureExtension.DecodeText(MemoryMarshal.Read<SignatureStruct>(data), out string hint, out string password))
      {
        PasswordHint = hint;
        Password = password;
      }
    }

    public void Encode()
    {
      Array.Clear(Data, 0, SignatureStruct.StructSize);
      if (string.IsNullOrEmpty(PasswordHint) && string.IsNullOrEmpty(Password))
        return;
      BitConverter.TryWriteBytes(Data, SignatureStruct.SignatureIdent);
      var hint = Encoding.Latin1.GetBytes(PasswordHint ?? "");
      Array.Copy(hint, 0, Data, 4, Math.Min(hint.Length, SignatureStruct.PasswordHintSize));
      var password = Encoding.Latin1.GetBytes(Password ?? "");
      Array.Copy(password, 0, Data, 4 + SignatureStruct.PasswordHintSize, Math.Min(password.Length, SignatureStruct.PasswordSize));
      SignatureExtension.Scramble(Data.AsSpan(4 + SignatureStruct.PasswordHintSize, SignatureStruct.PasswordSize), Data.AsSpan(4, SignatureStruct.PasswordHintSize));
    }
  }

  public static class SignatureExtension
  {
    /// <summary>
    /// XORs the password field with a key stream seeded from the hint field (its own inverse).
    /// </summary>
    internal static void Scramble(Span<byte> password, ReadOnlySpan<byte> hint)
    {
      uint key = 0x2545F491;
      for (int i = 0; i < password.Length; i++)
      {
        key = key * 1103515245 + 12345 + hint[i % hint.Length];
        password[i] ^= (byte)(key >> 16);
      }
    }

    internal static bool DecodeText(in SignatureStruct signature, out string hint, out string password)
    {
      hint = password = "";
      if (signature.Ident != SignatureStruct.SignatureIdent)
        return false;
      var data = new byte[SignatureStruct.StructSize];
      MemoryMarshal.Write(data, in signature);
      Scramble(data.AsSpan(4 + SignatureStruct.PasswordHintSize, SignatureStruct.PasswordSize), data.AsSpan(4, SignatureStruct.PasswordHintSize));
      hint = Encoding.Latin1.GetString(data, 4, SignatureStruct.PasswordHintSize).TrimEnd('\0');
      password = Encoding.Latin1.GetString(data, 4 + SignatureStruct.PasswordHintSize, SignatureStruct.PasswordSize).TrimEnd('\0');
      return true;
    }

    /// <summary>
    /// False when the block holds no protection.
    /// </summary>
    public static bool Decode(in SignatureStruct signature, out string hint, out SecureString password)
    {
      password = new SecureString();
      if (!DecodeText(in signature, out hint, out string clear))
        return false;
      foreach (char c in clear)
        password.AppendChar(c);
      password.MakeReadOnly();
      return true;
    }
  }
}
