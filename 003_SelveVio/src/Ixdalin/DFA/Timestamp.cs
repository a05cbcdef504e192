using System.Diagnostics;

namespace Ixdalin.DFA;

/// <summary>
/// Timestamp
/// Represents the time offset of a sample from the beginning of the measurement.
/// Values are relative to the first sample and are expressed in ticks of 100 ns
/// </summary>
[DebuggerDisplay("{ToString(),nq}")]
[DebuggerStepThrough]
public struct Timestamp
{
	/// <summary>
	/// Time value
	/// </summary>
	public long Time { get; set; }

	/// <summary>
	/// Time counts 100 ns ticks from the first sample, so 1.5 s is stored as 15 000 000.
	/// </summary>
	public Timestamp(long time)
		=> this.Time = time;

	/// <summary>
	/// Resolution of Timestamp struct in ticks per second
	/// *
	/// *   1 000 000 000 = nanoseconds
	/// *      10 000 000 = 1 / sample_freq = 100ns (e.g. 100 kSamples/s)
	/// *       1 000 000 = microseconds
	/// *         100 000 = 1 / sample_freq = 10µs (e.g. 10kSamples/s)
	/// *          10 000 = milliseconds
	/// *           1 000 = 1 / sample_freq = 1ms (e.g. 1 kSamples/s)
	/// </summary>
	public const double ResolutionDbl = 10_000_000.0;

	/// <summary>
	/// Resolution of Timestamp struct in ticks per second
	/// *
	/// *   1 000 000 000 = nanoseconds
	/// *      10 000 000 = 1 / sample_freq = 100ns (e.g. 100 kSamples/s)
	/// *       1 000 000 = microseconds
	/// *         100 000 = 1 / sample_freq = 10µs (e.g. 10kSamples/s)
	/// *          10 000 = milliseconds
	/// *           1 000 = 1 / sample_freq = 1ms (e.g. 1 kSamples/s)
	/// </summary>
	public const ulong Resolution = (ulong)ResolutionDbl;

	/// <summary>
	/// Time value in seconds
	/// </summary>
	public double TimeDbl { get => Time / ResolutionDbl; set => Time = (long)(value * ResolutionDbl); }

	/// <summary>
	/// Frequency value in hertz (Hz = 1 / s)
	/// </summary>
	public double Frequency { get => 1 / TimeDbl; set => TimeDbl = 1 / value; }

	/// <summary>
	/// Constant that represents the value zero
	/// </summary>
	public static readonly Timestamp Zero = new(0);

	/// <summary>
	/// Constant that represents the minimum time resolution (+/- 1 tick)
	/// </summary>
	public static readonly Timestamp Epsilon = new(1);

	/// <summary>
	/// Constant that represents an invalid timestamp
	/// </summary>
	public static readonly Timestamp Invalid = new(long.MinValue);

	/// <summary>
	/// Constant that represents the lowest possible value
	/// </summary>
	public static readonly Timestamp MinValue = new(long.MinValue);

	/// <summary>
	/// Constant that represents the highest possible value
	/// </summary>
	public static readonly Timestamp MaxValue = new(long.MaxValue);

	/// <summary>
	/// Returns true if Time != Timestamp.Invalid.Time
	/// </summary>
	public bool IsValid => Time != Invalid.Time;

	/// <summary>
	/// Converts a time in seconds to a Timestamp object
	/// </summary>
	/// <param name="timeDbl"></param>
	/// <returns></returns>
	public static Timestamp FromDbl(double timeDbl)
		=> new((long)Math.Round(timeDbl * ResolutionDbl));

	/// <summary>
	/// Converts a frequency in hertz to a Timestamp object
	/// </summary>
	/// <param name="frequency"></param>
	/// <returns></returns>
	public static Timestamp FromFrq(double frequency)
		=> FromDbl(1 / frequency);

	/// <summary>
	/// Converts a tick-based time value to a Timestamp object
	/// </summary>
	/// <param name="time"></param>
	/// <returns></returns>
	public static Timestamp From(long time)
		=> new(time);

	/// <summary>
	/// Converts a tick-based time value to a Timestamp object
	/// </summary>
	/// <param name="time"></param>
	/// <returns></returns>
	public static Timestamp From(ulong time)
		=> new((long)time);

	/// <summary>
	/// Multiplication operator
	/// </summary>
	/// <param name="l"></param>
	/// <param name="multiplier"></param>
	/// <returns></returns>
	public static Timestamp operator *(Timestamp l, long multiplier)
		=> new(l.Time * multiplier);

	/// <summary>
	/// Addition operator
	/// </summary>
	/// <param name="l"></param>
	/// <param name="r"></param>
	/// <returns></returns>
	public static Timestamp operator +(Timestamp l, Timestamp r)
		=> new(l.Time + r.Time);

	/// <summary>
	/// Subtraction operator
	/// </summary>
	/// <param name="l"></param>
	/// <param name="r"></param>
	/// <returns></returns>
	public static Timestamp operator -(Timestamp l, Timestamp r)
		=> new(l.Time - r.Time);

	/// <summary>
	/// Cast to long
	/// </summary>
	/// <param name="timestamp"></param>
	public static implicit operator long(Timestamp timestamp) => timestamp.Time;

	/// <summary>
	/// Returns the lesser of the two timestamps
	/// </summary>
	public static Timestamp Min(Timestamp l, Timestamp r)
	{
		// Invalid shares long.MinValue, so without the IsValid check an invalid l would always win
		// as the lesser. An invalid l yields r instead, which may itself be invalid.
		if (l.Time <= r.Time && l.IsValid)
			return l;
		return r;
	}

	/// <summary>
	/// Converts the value of this Timestamp to its equivalent string representation.
	/// </summary>
	public override string ToString()
		=> IsValid ? TimeDbl.ToString("0.000") : "n/a";

	/// <summary>
	/// Converts an array of Timestamps to a double array of timestamps
	/// </summary>
	/// <param name="timestamps"></param>
	/// <returns></returns>
	public static double[] ToDoubleArray(Timestamp[] timestamps)
		=> timestamps?.Select(t => t.TimeDbl).ToArray() ?? [];

	/// <summary>
	/// Converts an array of Timestamps to an int64 array of timestamps
	/// </summary>
	/// <param name="timestamps"></param>
	/// <returns></returns>
	public static long[] ToInt64Array(Timestamp[] timestamps)
		=> timestamps?.Select(t => t.Time).ToArray() ?? [];

	/// <summary>
	/// Converts an array of timestamps in seconds to an array of Timestamp objects
	/// </summary>
	/// <param name="timestamps"></param>
	/// <returns></returns>
	public static Timestamp[] ToTimestampArray(double[] timestamps)
		=> timestamps?.Select(t => FromDbl(t)).ToArray() ?? [];

	/// <summary>
	/// Converts an array of timestamps in ticks to an array of Timestamp objects
	/// </summary>
	/// <param name="timestamps"></param>
	/// <returns></returns>
	public static Timestamp[] ToTimestampArray(long[] timestamps)
		=> timestamps?.Select(t => From(t)).ToArray() ?? [];
}
