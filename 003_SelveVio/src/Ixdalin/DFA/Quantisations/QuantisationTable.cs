using Ixdalin.Types.DCP;
using System;

namespace Ixdalin.DFA.Quantisations
{ 

    // Handles QuantisationKind.Table___ and QuantisationKindInterpolatedTable
    class QuantisationTable : QuantisationVarParameters
    {
        /// <summary>
        /// True when both the raw column and the physical column of the table run in one direction
        /// each, checked pair by pair.
        /// </summary>
        bool RawDataCompareable;

        internal QuantisationTable(in QuantisationDef quantisationDef)
            : base(quantisationDef, -1)
        {
            // Parameters are stored flat as raw/physical pairs, so an odd count cannot be split
            // into rows.
            if (P.Length % 2 != 0)
                throw new ArgumentException($"Quantisation {_QuantisationDef.Type} requires pairs of in-/output values, but value count is {P.Length}");

            RawDataCompareable = true;
            if (P.Length >= 4)
            {
                Func<double, double, bool> ascending = (l, r) => (l <= r);
                Func<double, double, bool> descending = (l, r) => (l > r);

                // The direction of each column is taken from its first and last entries, so a
                // table may be ascending or descending.
                Func<double, double, bool> rawInOrder = P[0] <= P[^2] ? ascending : descending;
                Func<double, double, bool> physInOrder = P[1] <= P[^1] ? ascending : descending;

                // Tables with fewer than two pairs keep the default of true; the loop stops at the
                // first pair that breaks the order.
                for (int i = 2; RawDataCompareable && i < P.Length; i += 2)
                {
                    RawDataCompareable = rawInOrder(P[i - 2], P[i]) && physInOrder(P[i - 1], P[i + 1]);
                }
            }
        }

        public override double RawToPhysical(double rawValue)
        {
            // Finds the first pair whose raw value is above the input (below it in a descending
            // table); index then points at the raw entry of that pair.
            int index = 0;
            for (; index < P.Length; index += 2)
                if (P[0] <= P[^2] ? rawValue < P[index] : rawValue > P[index]) break;

            double qtPhysValue;
            if (_QuantisationDef.Type == QuantisationKind.InterpolatedTable)
            {
                // Below the first raw value the output is clamped to the first physical value.
                if (index == 0)
                {
                    qtPhysValue = P[1];
                }
                else if (index == P.Length)
                {
                    // Past the last raw value the output is clamped to the last physical value.
                    qtPhysValue = P[index - 1];
                }
                else
                {
                    // Linear interpolation between the neighbouring pairs, e.g. pairs (0,10) and
                    // (4,30) with raw 1 give 10 + 20 * 1 / 4 = 15.
                    qtPhysValue = P[index - 1] + (P[index + 1] - P[index - 1]) * (rawValue - P[index - 2]) / (P[index + 0] - P[index - 2]);
                }
            }
            else
            {
                // Step table: the physical value of the last pair not past the input, or of the
                // first pair when the input is before all of them.
                qtPhysValue = P[index == 0 ? 1 : index - 1];
            }

            // The table result still passes through user gain, offset and unit conversion.
            return base.RawToPhysical(qtPhysValue);
        }
    }
}
