namespace Ixdalin.DFA.Quantisations;

#pragma warning disable CS9264
/// <summary>
/// y = p3 * e^(p2 * x) - p4 !! Einer der beiden (1 oder 4) Parameter muss 0 sein !!<br/>
/// P1 = Gain; P2 = /COEFFS/DEC/P2; P3 = /COEFFS/DEC/P3; P4 = /COEFFS/DEC/P4; P5 = /COEFFS/DEC/P5; P6 = /COEFFS/DEC/P6; P7 = /COEFFS/DEC/P7;<br/>
/// </summary>
internal class QuantisationExponential : QuantisationVarParameters
#pragma warning restore CS9264
{
	bool P4IsZero;

	internal QuantisationExponential(in QuantisationDef quantisationDef) : base(in quantisationDef, 7)
	{
		// Exactly one of P1 and P4 must be nonzero; the nonzero one selects the formula below.
		if (((P[3] != 0 ? 1 : 0) + (P[0] != 0 ? 1 : 0)) != 1)
			throw new InvalidOperationException($"Exponential quantisation invalid: P4 == {P[3]} and P1 == {P[0]}. One has to be zero, the other not!");

		P4IsZero = P[3] == 0;
	}

	public override double RawToPhysical(double rawValue)
	{
		// The P indices are zero-based, so P[6] is P7; a non-positive log argument gives NaN.
		double phyValue = P4IsZero
			? Math.Log(((rawValue - P[6]) * P[5] - P[2]) / P[0]) / P[1]
			: Math.Log(((P[2] / (rawValue - P[6])) - P[5]) / P[3]) / P[4];

		return base.RawToPhysical(phyValue);
	}
}

/// <summary>
/// y = p2 * x
/// </summary>
internal class QuantisationGain : QuantisationLinear
{
	internal QuantisationGain(in QuantisationDef quantisationDef, double actualGain) : base(in quantisationDef, 0, actualGain)
	{ }

	/// <summary>
	/// Offset is zero here, so only the gain is applied.
	/// </summary>
	public override double RawToPhysical(double rawValue) => rawValue * ActualGain;
	public override void RawToPhysical(Span<double> rawValues)
	{
		foreach (ref var value in rawValues)
			value *= ActualGain;
	}

	/// <summary>
	/// A zero gain gives infinity or NaN.
	/// </summary>
	public override double PhysicalToRaw(double phyValue) => phyValue / ActualGain;
}

/// <summary>
/// y = p1 + p2 * x
/// </summary>
internal class QuantisationLinear : Quantisation
{
	protected double ActualOffset { get; }
	protected double ActualGain { get; }

	internal override double Gain => _QuantisationDef.Parameters[1];

	#region -------------------------------- standard -------------------------------------------------------------------

	internal QuantisationLinear(in QuantisationDef quantisationDef, double actualOffset, double actualGain)
		: base(in quantisationDef)
	{
		ActualOffset = actualOffset;
		ActualGain = actualGain;
	}

	public override double RawToPhysical(double rawValue) => ActualOffset + rawValue * ActualGain;
	public override void RawToPhysical(Span<double> rawValues)
	{
		foreach (ref var value in rawValues)
			value = ActualOffset + value * ActualGain;
	}

	/// <summary>
	/// A zero gain gives infinity or NaN.
	/// </summary>
	public override double PhysicalToRaw(double phyValue) => (phyValue - ActualOffset) / ActualGain;

	#endregion
}

#pragma warning disable CS9264
/// <summary>
/// y = p4 * e^((p3 / ((x - p7) * p6 - p5) - p1) / p2)<br/>
/// P1 = Gain; P2 = /COEFFS/DEC/P2; P3 = /COEFFS/DEC/P3; P4 = /COEFFS/DEC/P4; P5 = /COEFFS/DEC/P5; P6 = /COEFFS/DEC/P6; P7 = /COEFFS/DEC/P7;<br/>
/// Either P1 or P4 should be zero!!
/// </summary>
internal class QuantisationLogarithm : QuantisationVarParameters 
#pragma warning restore CS9264
{
	bool P4IsZero;

	internal QuantisationLogarithm(in QuantisationDef quantisationDef) : base(in quantisationDef, 7)
	{
		// Exactly one of P1 and P4 must be nonzero; the nonzero one selects the formula below.
		if (((P[3] != 0 ? 1 : 0) + (P[0] != 0 ? 1 : 0)) != 1)
			throw new InvalidOperationException($"Logarithmic quantisation invalid: P4 == {P[3]} and P1 == {P[0]}. One has to be zero, the other not!");

		P4IsZero = P[3] == 0;
	}

	public override double RawToPhysical(double rawValue)
	{
		double phyValue = P4IsZero
			? Math.Exp(((rawValue - P[6]) * P[5] - P[2]) / P[0]) / P[1]
			: Math.Exp((P[2] / (rawValue - P[6]) - P[5]) / P[3]) / P[4];

		return base.RawToPhysical(phyValue);
	}
}

/// <summary>
/// no quantisation, identity function<br/>
/// y = x 
/// </summary>
internal class QuantisationNone : Quantisation
{
	/// <summary>
	/// Private so the single shared Instance is the only identity scaling.
	/// </summary>
	private QuantisationNone() : base(in sQuantisationDef) { }

	public override double RawToPhysical(double rawValue) => rawValue;

	public override double PhysicalToRaw(double phyValue) => phyValue;

	/// <summary>
	/// Values already equal their physical values, so the span is left as is.
	/// </summary>
	public override void RawToPhysical(Span<double> rawValues) { }

	internal override double Gain => 1;

	/// <summary>
	/// Declared before sQuantisationDef, but that field is a default struct, so its order does not
	/// matter.
	/// </summary>
	internal static QuantisationNone Instance = new();
	internal static QuantisationDef sQuantisationDef = default;
}

/// <summary>
/// y = p2 + x
/// </summary>
internal class QuantisationOffset : QuantisationLinear
{
	internal QuantisationOffset(in QuantisationDef quantisationDef, double actualOffset) : base(in quantisationDef, actualOffset, 1)
	{ }

	public override double RawToPhysical(double rawValue) => ActualOffset + rawValue;

	public override void RawToPhysical(Span<double> rawValues)
	{
		foreach (ref var value in rawValues)
			value += ActualOffset;
	}

	public override double PhysicalToRaw(double phyValue) => phyValue - ActualOffset;
}

/// <summary>
/// y = (p2 - p4 * (x - p5 - p6)) / (p3 * (x - p5 - p6) - p1) <br/>
/// Die Quantisierung "POLYNOM" ist für eine eventuelle spätere Anwendung vorgesehen (nicht in der Klassifikation aufgeführt).
/// </summary>
internal class QuantisationPolynom : QuantisationVarParameters
{
	internal QuantisationPolynom(in QuantisationDef quantisationDef) : base(in quantisationDef, 6)
	{ }

	public override double RawToPhysical(double rawValue)
	{
		// Raw values above half of P6 minus one are shifted down by P6, folding the upper half of
		// the range below zero.
		double dOffs = rawValue > (P[5] / 2.0 - 1) ? P[5] : 0;
		double dAX = rawValue - P[4] - dOffs;

		double dNenner = P[2] * dAX - P[0];
		// A zero denominator returns double.MaxValue instead of infinity.
		if (dNenner == 0)
			return double.MaxValue;

		double dZaehler = P[1] - P[3] * dAX;
		return base.RawToPhysical(dZaehler / dNenner);
	}
}

/// <summary>
/// y = (p1 * x2 + p2 * x + p3) / (p4 * x2 + p5 * x + p6)
/// </summary>
internal class QuantisationRational : QuantisationVarParameters
{
	internal QuantisationRational(in QuantisationDef quantisationDef) : base(in quantisationDef, 6)
	{ }

	public override double RawToPhysical(double rawValue)
	{
		double x2 = rawValue * rawValue;

		// A zero denominator is not checked and yields infinity or NaN.
		double phyValue = (P[0] * x2 + P[1] * rawValue + P[2]) / (P[3] * x2 + P[4] * rawValue + P[5]);
		
		return base.RawToPhysical(phyValue);
	}
}

/// <summary>
/// y = P1 + P2 * (1 / x)
/// </summary>
internal class QuantisationReciprocallyProportional : Quantisation
{
	protected double ActualOffset { get; }
	protected double ActualGain { get; }

	internal override double Gain => _QuantisationDef.Parameters[1];

	#region -------------------------------- standard -------------------------------------------------------------------

	internal QuantisationReciprocallyProportional(in QuantisationDef quantisationDef, double actualOffset, double actualGain)
		: base (in quantisationDef)
	{
		ActualOffset = actualOffset;
		ActualGain = actualGain;
	}

	/// <summary>
	/// Zero raw input maps to double.MaxValue instead of dividing by zero.
	/// </summary>
	public override double RawToPhysical(double rawValue) => rawValue == 0 ? double.MaxValue : ActualOffset + ActualGain * 1.0 / rawValue;

	public override void RawToPhysical(Span<double> rawValues)
	{
		foreach (ref var value in rawValues)
			value = value == 0 ? double.MaxValue : ActualOffset + ActualGain * 1.0 / value;
	}
	/// <summary>
	/// The inverse is raw = gain / (phy - offset); phy equal to the offset returns double.MaxValue.
	/// </summary>
	public override double PhysicalToRaw(double phyValue) => phyValue == ActualOffset ? double.MaxValue : ActualGain / (phyValue - ActualOffset);

	#endregion
}
