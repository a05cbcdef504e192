/*
 * Base for quantisations whose parameters are a variable-length array rather than a single gain. A
 * subclass turns a raw value into an intermediate value from P. The base then applies the user
 * gain and offset and the unit conversion. The conversion works in one direction only.
 */
using System;

namespace Ixdalin.DFA.Quantisations
{
    abstract class QuantisationVarParameters : Quantisation
    {
        internal override double Gain { get => throw new NotSupportedException(); }

        protected double[] P => _QuantisationDef.Parameters;

        protected QuantisationVarParameters(in QuantisationDef quantisationDef, int requiredArgs)
            : base(quantisationDef)
        {
            // A negative requiredArgs skips the count check; e.g. a table passes -1 and checks its
            // pair count itself.
            if ((requiredArgs >= 0) && (P.Length != requiredArgs))
                throw new ArgumentException($"Quantisation {_QuantisationDef.Type} requires 6 p (here: {P.Length})");
        }

        public override double RawToPhysical(double rawValue)
        {
            // Computes value × UserGain + UserOffset, then converts it from the source unit to the
            // destination unit.
            return UnitConverterExtensions.SourceToDest(_QuantisationDef.UnitConverter, rawValue * _QuantisationDef.UserGain + _QuantisationDef.UserOffset);
        }

        public override double PhysicalToRaw(double phyValue)
        {
            throw new NotSupportedException($"Quantisations of type {_QuantisationDef.Type} doen't support PhysicalToRaw");
        }
    }
}
