/*
 * Holds a half-open span of sample indices, where Begin is included and End is not, so End minus
 * Begin counts the samples.
 */
namespace SelveVio.Export
{
    public struct SampleRange
    {
        public Ixdalin.DFA.SampleIndexType Begin;
        public Ixdalin.DFA.SampleIndexType End;    // end is exclusive

        public SampleRange(Ixdalin.DFA.SampleIndexType begin, Ixdalin.DFA.SampleIndexType end)
        {
            Begin = begin;
            End = end;
        }
    }
}
