/*
 * Shared port numbers, millisecond timings, buffer size and a conversion helper.
 */
using System;

namespace SelveVio
{
  public static class Const
  {
    public const int ServerPortPrimary = 6000;
    public const int ServerPortSecondary = 6065;
    public const int ClientPort = 6001;
    public const int AlternativeClientPort = 6066;

    public const int SaveConfigDelay = 500; // ms

    public const int BufferSize = 1400; // chosen to fit to mtu standard size 1500

    public const int BroadcastInterval = 5000; // ms

    /// <summary>
    /// Uses Convert.ChangeType, so it throws when no conversion exists or the value overflows V.
    /// </summary>
    public static void AssignTo<T, V>(this T value, out V dst) where T : struct
    {
      dst = (V)Convert.ChangeType(value, typeof(V));
    }
  }
}
