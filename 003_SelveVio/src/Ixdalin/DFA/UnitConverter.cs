namespace Ixdalin.DFA;

/// <summary>
/// Linear unit conversion: dest = source * Gain + Offset.
/// </summary>
public sealed record UnitConverter(double Gain = 1, double Offset = 0);

public static class UnitConverterExtensions
{
	/// <summary>
	/// A null converter leaves the value unchanged.
	/// </summary>
	public static double SourceToDest(this UnitConverter unitConverter, double value)
		=> unitConverter is null ? value : value * unitConverter.Gain + unitConverter.Offset;
}
