/*
 * Holds shared text encodings and a spin-wait calibration used for busy waits measured in
 * microseconds.
 */
using System.Diagnostics;
using System.Text;
using System.Threading;

namespace System {
  internal class Constants {
    internal const string xTime = "xtime";
    internal const string xDist = "xdist";

    internal static int SpinPerMicrosecond {
      get;
      private set;
    }

    internal static void MeasureSpinWait() {
      Stopwatch stopwatch = Stopwatch.StartNew();
      Thread.SpinWait(200000);
      // 200000 spins over t seconds gives 200000 / (t × 1,000,000) spins per µs, which equals
      // Frequency / (ticks × 5). For example, 2 ms gives 100.
      SpinPerMicrosecond = (int)(Stopwatch.Frequency / (stopwatch.ElapsedTicks * 5L));
    }

    internal static void WaitMicroseconds(int microSeconds) {
      // Until MeasureSpinWait has run, the rate is 0 and this does not wait.
      Thread.SpinWait(microSeconds * SpinPerMicrosecond);
    }

    public Constants() {
    }

    internal static readonly Encoding ANSIEncoding = Encoding.GetEncoding("iso-8859-1");
    internal static readonly Encoding BOMEncoding = new UTF8Encoding(true);
  }
}
