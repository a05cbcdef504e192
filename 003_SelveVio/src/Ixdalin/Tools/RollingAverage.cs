namespace Ixdalin.Tools
{
    /// <summary>
    /// Counts pushed over the last rollingSeconds, averaged per second.
    /// </summary>
    internal class RollingAverage(int rollingSeconds)
    {
        readonly Queue<(long Time, long Count)> Samples = new();
        long StartTime = -1;

        public void Push(long count)
        {
            lock (Samples)
            {
                var now = Environment.TickCount64;
                if (StartTime < 0) StartTime = now;
                Samples.Enqueue((now, count));
                while (Samples.Peek().Time <= now - rollingSeconds * 1000L) Samples.Dequeue();
            }
        }

        public int AveragePerSec
        {
            get
            {
                lock (Samples)
                {
                    // Before the window is full, the sum is spread over the time since the first push (at least 1 s).
                    var span = Math.Clamp(Environment.TickCount64 - StartTime, 1000L, rollingSeconds * 1000L);
                    return Samples.Count == 0 ? 0 : (int)(Samples.Sum(s => s.Count) * 1000 / span);
                }
            }
        }

        public void Clear()
        {
            lock (Samples)
            {
                Samples.Clear();
                StartTime = -1;
            }
        }
    }
}
