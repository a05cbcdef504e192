/*
 * Carries the outcome of an export: whether it succeeded, the output path and any exception
 * raised.
 */
using rec = Ixdalin.DFA;
using System;

namespace SelveVio.Export
{
    public class ExportResult
    {
        public bool Success;
        public string FilePath;
        public Exception Exception;
    }
}
