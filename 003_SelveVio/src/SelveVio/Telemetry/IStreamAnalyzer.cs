/*
 * Disposable analyzer that is fed byte spans and can be reset.
 */
using System;

#nullable disable
namespace SelveVio.Telemetry
{
  internal interface IStreamAnalyzer : IDisposable
  {
    void Reset();

    void AppendBytes(Span<byte> bytes);
  }
}
