/*
 * Holds a quantisation's kind, parameters, user offset and gain, and optional unit converter. It
 * folds the linear part into one offset and gain and gives value equality with a matching hash.
 */
using Ixdalin.Types.DCP;
using System.Diagnostics;
using static Ixdalin.DFA.Quantisation;

namespace Ixdalin.DFA.Quantisations;

[DebuggerDisplay("{Type}")]
internal struct QuantisationDef
{
	public QuantisationKind Type = QuantisationKind.None;
	public double[] Parameters = IdentityOffsetGain;
	public double UserOffset = 0;
	public double UserGain = 1;
	public UnitConverter? UnitConverter;

	public QuantisationDef(
		QuantisationKind type = QuantisationKind.None,
		double[]? parameters = null,
		UnitConverter? unitConverter = null,
		double userOffset = 0,
		double userGain = 1)
	{
		Type = type;
		Parameters = parameters!;
		UnitConverter = unitConverter;
		UserOffset = userOffset;
		UserGain = userGain;
	}

	/// <summary>
	/// Applies the user gain and offset on top of P1 + P2·x, then the converter. With P = [2, 3],
	/// UserGain 10 and UserOffset 1 this gives offset 21 and gain 30; a converter with gain 2 and
	/// offset 5 makes them 47 and 60.
	/// </summary>
	internal (double offset, double gain) GetActualOffsetGain()
	{
		var offset = Parameters[0] * UserGain + UserOffset;
		var gain = Parameters[1] * UserGain;

		if (UnitConverter is not null)
		{
			offset = offset * UnitConverter.Gain + UnitConverter.Offset;
			gain *= UnitConverter.Gain;
		}

		return (offset, gain);
	}

	/// <summary>
	/// Parameters are compared element by element, not by reference.
	/// </summary>
	public override bool Equals(object? obj)
		=> obj is QuantisationDef other && Type == other.Type && Equals(UnitConverter, other.UnitConverter)
			&& UserOffset.Equals(other.UserOffset) && UserGain.Equals(other.UserGain) && Parameters.AsSpan().SequenceEqual(other.Parameters);

	public override int GetHashCode()
	{
		// Multiplication binds tighter than ^, so each step multiplies the running hash and then
		// XORs in the next field.
		var hash = unchecked((int)0x01000193u * (byte)Type);                                          // 16777619 * hashcode

		if (UnitConverter is not null) hash = unchecked((int)0x01000193u * hash ^ UnitConverter.GetHashCode()); // XOR new value
		hash = unchecked((int)0x01000193u * hash ^ UserOffset.GetHashCode());                                   // XOR new value
		hash = unchecked((int)0x01000193u * hash ^ UserGain.GetHashCode());                                     // XOR new value

		return Parameters.Aggregate(hash,
			static (hash, value) => unchecked((int)0x01000193u * hash ^ value.GetHashCode()));                  // XOR new value
	}
}
