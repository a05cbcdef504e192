/*
 * Defines sample positions in two forms. SampleIndexType is a 4-byte value with int-like
 * conversions, arithmetic and comparison. SampleIndexRO and SampleIndex pair a position with an
 * optional timeline that maps it to a Timestamp. SampleIndex arithmetic returns new instances that
 * keep the same timeline, so Time still resolves as the position advances.
 */
namespace Ixdalin.DFA;

/// <summary>
/// Plain 32-bit sample number (4 bytes, used inside packed packet structs).
/// </summary>
public struct SampleIndexType : IEquatable<SampleIndexType>, IComparable<SampleIndexType>
{
	public int Index;

	public SampleIndexType(int index) => Index = index;

	public static readonly SampleIndexType Zero = new(0);

	public static implicit operator int(SampleIndexType s) => s.Index;
	public static implicit operator SampleIndexType(int index) => new(index);
	/// <summary>
	/// In an unchecked context, long and ulong values outside the int range keep only their low 32
	/// bits; for example, 0x1_0000_0001 becomes 1.
	/// </summary>
	public static explicit operator SampleIndexType(long index) => new((int)index);
	public static explicit operator SampleIndexType(ulong index) => new((int)index);
	public static explicit operator uint(SampleIndexType s) => (uint)s.Index;

	public static SampleIndexType operator ++(SampleIndexType s) => new(s.Index + 1);
	public static SampleIndexType operator +(SampleIndexType s, int n) => new(s.Index + n);
	public static SampleIndexType operator -(SampleIndexType s, int n) => new(s.Index - n);
	public static bool operator ==(SampleIndexType l, SampleIndexType r) => l.Index == r.Index;
	public static bool operator !=(SampleIndexType l, SampleIndexType r) => l.Index != r.Index;
	public static bool operator <(SampleIndexType l, SampleIndexType r) => l.Index < r.Index;
	public static bool operator >(SampleIndexType l, SampleIndexType r) => l.Index > r.Index;
	public static bool operator <=(SampleIndexType l, SampleIndexType r) => l.Index <= r.Index;
	public static bool operator >=(SampleIndexType l, SampleIndexType r) => l.Index >= r.Index;

	public bool Equals(SampleIndexType other) => Index == other.Index;
	public int CompareTo(SampleIndexType other) => Index.CompareTo(other.Index);
	public override bool Equals(object obj) => obj is SampleIndexType s && s.Index == Index;
	public override int GetHashCode() => Index;
	public override string ToString() => Index.ToString();
}

/// <summary>
/// Sample position handed to data arrays; the timeline (may be null) maps a sample to its time.
/// </summary>
public class SampleIndexRO
{
	/// <summary>
	/// Carried on to every instance made by Clone, ++ or +; null means there is no time mapping.
	/// </summary>
	protected readonly Func<SampleIndexType, Timestamp> Timeline;

	public int Index { get; }

	protected SampleIndexRO(Func<SampleIndexType, Timestamp> timeline, SampleIndexType index)
	{
		Timeline = timeline;
		Index = index;
	}

	public static implicit operator int(SampleIndexRO s) => s.Index;
	/// <summary>
	/// Explicit because the result has no timeline; a SampleIndex cloned from it reports
	/// Timestamp.Invalid as its Time.
	/// </summary>
	public static explicit operator SampleIndexRO(int index) => new(null, index);

	public SampleIndex Clone() => new(Timeline, Index);

	public override string ToString() => Index.ToString();
}

/// <summary>
/// Sample position that advances; ++ and + give a new instance.
/// </summary>
public class SampleIndex : SampleIndexRO
{
	public SampleIndex(Func<SampleIndexType, Timestamp> timeline, SampleIndexType index)
		: base(timeline, index)
	{ }

	/// <summary>
	/// Calls the timeline on each read and falls back to Timestamp.Invalid when there is none.
	/// </summary>
	public Timestamp Time => Timeline?.Invoke(Index) ?? Timestamp.Invalid;

	public static SampleIndex operator ++(SampleIndex s) => new(s.Timeline, s.Index + 1);
	public static SampleIndex operator +(SampleIndex s, int n) => new(s.Timeline, s.Index + n);
	public static bool operator ==(SampleIndex l, SampleIndexType r) => l.Index == r.Index;
	public static bool operator !=(SampleIndex l, SampleIndexType r) => l.Index != r.Index;

	/// <summary>
	/// Equality is by reference, so two SampleIndex objects at the same position are not Equal;
	/// hashing by Index stays consistent with that.
	/// </summary>
	public override bool Equals(object obj) => ReferenceEquals(this, obj);
	public override int GetHashCode() => Index;
}
