/*
 * Packed record of two doubles, Bias and Rate, plus a one-byte kind: 17 bytes, with no padding.
 */
using System;
using System.Runtime.InteropServices;

#nullable disable
namespace Ixdalin.Types.DCPTypes
{
  [Serializable]
  [StructLayout(LayoutKind.Sequential, Pack = 1)]
  internal struct sQuantisation
  {
    public double Bias;
    public double Rate;
    public QuantisationKind Kind;
  }
}
