using System.Diagnostics;
using Ixdalin.DFA.Quantisations;
using Ixdalin.Types.DCP;

namespace Ixdalin.DFA;

/// <summary>
/// Quantisation base class
/// </summary>
[DebuggerDisplay("{QuantisationDef.Type}")]
public abstract partial class Quantisation
{
	/// <summary>
	/// Cache keyed by the full definition, including unit converter and user offset and gain. Weak
	/// references let unused quantisations be collected, and every access is guarded by locking
	/// this dictionary.
	/// </summary>
	private static Dictionary<QuantisationDef, WeakReference<Quantisation>> Quantisations = [];

	/// <summary>
	/// Parameters as [offset, gain] that map raw to physical unchanged; used in place of null
	/// parameters.
	/// </summary>
	internal static readonly double[] IdentityOffsetGain = [0, 1];

	internal QuantisationDef _QuantisationDef;

	internal QuantisationDef QuantisationDef => _QuantisationDef;

	internal Quantisation(in QuantisationDef quantisationDef)
	{
		_QuantisationDef = quantisationDef;
	}

	/// <summary>
	/// Converts a physically quantised value to its raw representation
	/// </summary>
	/// <param name="phyValue"></param>
	/// <returns></returns>
	public abstract double PhysicalToRaw(double phyValue);

	/// <summary>
	/// Converts a raw value to its physical representation
	/// </summary>
	/// <param name="rawValue"></param>
	/// <returns></returns>
	public abstract double RawToPhysical(double rawValue);

	/// <summary>
	/// Converts raw values to its physical representation
	/// </summary>
	/// <param name="rawValues"></param>
	/// <returns></returns>
	public virtual void RawToPhysical(Span<double> rawValues)
	{
		foreach (ref var rawValue in rawValues)
			rawValue = RawToPhysical(rawValue);
	}

	/// <summary>
	/// Gets the slope for converting between raw and physical values
	/// </summary>
	internal abstract double Gain { get; }

	/// <summary>
	/// Removes no longer used quantisations
	/// </summary>
	private static void RemoveUnused()
	{
		foreach (var key in Quantisations.Where(p => !p.Value.TryGetTarget(out _)).Select(p => p.Key).ToArray())
			Quantisations.Remove(key);
	}

	/// <summary>
	/// Get Quantisation object with user specific modifications
	/// </summary>
	/// <param name="quantisation"></param>
	/// <param name="unitConverter"></param>
	/// <param name="userOffset"></param>
	/// <param name="userGain"></param>
	/// <returns></returns>
	public static Quantisation Get(Quantisation quantisation, UnitConverter unitConverter, double userOffset, double userGain)
		=> Get(quantisation.QuantisationDef.Type, quantisation.QuantisationDef.Parameters, unitConverter, userOffset, userGain);

	/// <summary>
	/// Get the Quantisation object for the given quantisation definition
	/// </summary>
	/// <param name="type"></param>
	/// <param name="parameters"></param>
	/// <returns></returns>
	public static Quantisation Get(QuantisationKind type, double[] parameters, UnitConverter unitConverter = null, double userOffset = 0, double userGain = 1)
	{
		// With no user modification, an identity definition returns the shared instance without
		// taking the lock or touching the cache.
		var p = parameters ?? IdentityOffsetGain;
		if (unitConverter is null && userOffset == 0 && userGain == 1)
		{
			if (type is QuantisationKind.None || type is QuantisationKind.Linear && p[0] == 0 && p[1] == 1)
				return QuantisationNone.Instance;
		}

		lock (Quantisations)
		{
			var def = new QuantisationDef { Type = type, Parameters = p, UnitConverter = unitConverter, UserOffset = userOffset, UserGain = userGain };
			Quantisation quantisation = null;
			// A key whose target was collected is still in the dictionary. RemoveUnused purges it
			// along with all other dead entries, so the Add below cannot hit a duplicate key.
			if (Quantisations.TryGetValue(def, out var weakref))
			{
				if (weakref.TryGetTarget(out quantisation))
					return quantisation;
				RemoveUnused();
			}

			try
			{
				switch (type)
				{
					case QuantisationKind.None or QuantisationKind.Linear:
					{
						// The type is reduced to the cheapest class that fits: zero offset with
						// unit gain gives the shared no-op instance, and otherwise gain-only,
						// offset-only or full linear.
						var (offset, gain) = def.GetActualOffsetGain();
						if (offset == 0)
						{
							if (gain == 1)
								quantisation = QuantisationNone.Instance;
							else
								quantisation = new QuantisationGain(def, gain);
						}
						else if (gain == 1)
							quantisation = new QuantisationOffset(def, offset);
						else
							quantisation = new QuantisationLinear(def, offset, gain);
						break;
					}
					case QuantisationKind.ReciprocallyProportional:
					{
						var (offset, gain) = def.GetActualOffsetGain();
						quantisation = new QuantisationReciprocallyProportional(def, offset, gain);
						break;
					}
					case QuantisationKind.Polynom:
						// A six-parameter polynomial with p[2] and p[5] zero is linear. For
						// example, p = [2, 4, 0, 6, 1, 0] gives offset -(4 + 6·1)/2 = -5 and gain
						// 6/2 = 3. The recursive Get re-enters the same lock on this thread.
						if (p.Length == 6 && p[2] == 0 && p[5] == 0)
							quantisation = Get(QuantisationKind.Linear, [
								-(p[1] + p[3] * p[4] + p[3] * p[5]) / p[0],
								p[3] / p[0],
							], unitConverter, userOffset, userGain);

						quantisation ??= new QuantisationPolynom(def);
						break;
					case QuantisationKind.Exponential:
						quantisation = new QuantisationExponential(def);
						break;
					case QuantisationKind.Logarithm:
						quantisation = new QuantisationLogarithm(def);
						break;
					case QuantisationKind.GaussTable or QuantisationKind.InterpolatedTable:
						quantisation = new QuantisationTable(def);
						break;
					case QuantisationKind.Rational:
						if (p.Length == 6)
						{
							// Rational forms that collapse to linear or, with only p[4] left in
							// the denominator, to reciprocally proportional. For example, p = [0,
							// 3, 6, 0, 0, 2] gives [6/2, 3/2] = [3, 1.5].
							if (p[0] == 0 && p[3] == 0 && p[4] == 0 && p[5] != 0)
								quantisation = Get(QuantisationKind.Linear, [
									p[2] / p[5],
									p[1] / p[5],
								], unitConverter, userOffset, userGain);
							else if (p[0] == 0 && p[3] == 0 && p[5] == 0)
								quantisation = Get(QuantisationKind.ReciprocallyProportional, [
									p[1] / p[4],
									p[2] / p[4],
								], unitConverter, userOffset, userGain);
						}

						quantisation ??= new QuantisationRational(def);
						break;
					default:
						throw new NotImplementedException($"Quantisation type {def.Type} not implemented");
				}
			}
			catch (Exception ex)
			{
				Logging.Write("Invalid quantisation definition", ex);
				quantisation = QuantisationNone.Instance;
			}

			Quantisations.Add(def, new WeakReference<Quantisation>(quantisation));
			return quantisation;
		}
	}

	/// <summary>
	/// Create a Quantisation object for the given ChannelDef
	/// </summary>
	/// <param name="channelDef"></param>
	/// <returns></returns>
	public static Quantisation FromChannelDef(sChannelDefinition channelDef)
	{
		// A conversion table on the channel takes precedence over its offset and gain.
		return channelDef.CompuTab?.Quantisation ?? Get(
			(channelDef.Flags & sChannelDefinition.sFlags.ConverselyProportional) != 0
				? QuantisationKind.ReciprocallyProportional : QuantisationKind.Linear,
			[channelDef.Offset, channelDef.Gain]);
	}
}
