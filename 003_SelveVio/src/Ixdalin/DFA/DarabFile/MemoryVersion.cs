/*
 * Byte-sized codes for memory or recording source kinds, numbered consecutively from 0 to 7.
 */
#nullable disable
namespace Ixdalin.DFA.DarabFile
{
  public enum MemoryVersion : byte
  {
    MEMORY_4MB_READER = 0,
    MEMORY_20MB_FLASHCARD = 1,
    MEMORY_LAPSIM = 2,
    MEMORY_TELEMETRIE = 3,
    MEMORY_OTHER = 4,
    MEMORY_MS1A = 5,
    MEMORY_CANLOGGER = 6,
    MEMORY_TELEMETRIE_WINTAX = 7,
  }
}
