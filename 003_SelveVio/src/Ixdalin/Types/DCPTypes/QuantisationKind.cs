/*
 * Flags-marked byte kind with Linear as zero and ConverselyProportional as one.
 */
using System;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [Flags]
  internal enum QuantisationKind : byte
  {
    Linear = 0,
    ConverselyProportional = 1,
  }
}
