/*
 * Disposable file writer contract: Create opens a path, CreateDiscreteTimeline defines a time
 * axis, and CreateChannel binds a channel definition to an existing timeline, so a timeline must
 * exist first.
 */
using Ixdalin.Types.DCP;
using System;

#nullable disable
namespace Ixdalin.DFA.DarabFileWriter
{
  public interface IDarabFileWriter : IDisposable
  {
    void Initialize();

    void SetProtection(string passwordHint, string password);

    void Create(string filePath);

    void Close();

    IDarabFileWriterTimeline CreateDiscreteTimeline(
      DarabDataType dataType,
      uint bitCount,
      double resolution);

    IDarabFileWriterChannel CreateChannel(
      sChannelDefinition channelDef,
      IDarabFileWriterTimeline timeline);
  }
}
