/*
 * Sends log text with an optional color to the subscribers of the Log event, so nothing is output
 * until a handler such as LogToConsole is attached. The exception overloads build one line each
 * from the exception type, the calling member, the file name, the line number and the message.
 */
using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;

namespace System {
  public static class Logging {
    public static event LogDelegate Log;

    public static void LogToConsole(string text, ConsoleColor? color) {
      if (!color.HasValue) {
        Console.WriteLine(text);
        return;
      }
      // The previous color is restored after the line so later console output keeps its original
      // color.
      ConsoleColor previousColor = Console.ForegroundColor;
      Console.ForegroundColor = color.Value;
      Console.WriteLine(text);
      Console.ForegroundColor = previousColor;
    }

    public static void Write(string text, bool assert = false) {
      Log?.Invoke(text, null);
    }

    public static void Write(string text, ConsoleColor color, bool assert = false) {
      Log?.Invoke(text, color);
    }

    /// <summary>
    /// Calls, including their argument evaluation, are dropped in builds without the DEBUG symbol.
    /// </summary>
    [Conditional("DEBUG")]
    public static void DebugWrite(string text, ConsoleColor color, bool assert = false) {
      Log?.Invoke(text, color);
    }

    public static void Write(string text, Exception ex, bool assert = true, bool withStackTrace = false, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0) {
      // The caller member, file and line are filled in at the call site through the caller-info
      // attributes, and only the file name is kept.
      Write($"{text} Exception {ex.GetType().Name} in {callerMemberName} ({Path.GetFileName(callerFilePath)} #{callerLineNumber}): {ex.Message}", ConsoleColor.Red, ex.InnerException == null && assert);
      if (withStackTrace) {
        Write("  " + ex.StackTrace, ConsoleColor.DarkRed, false);
      }
      // Walks the inner-exception chain outward to inward, writing one "->" line for each inner
      // exception.
      for (Exception inner = ex.InnerException; inner != null; inner = inner.InnerException) {
        Write("-> InnerException " + inner.GetType().Name + ": " + inner.Message, ConsoleColor.Red, inner.InnerException == null && assert);
        if (withStackTrace) {
          Write("  " + inner.StackTrace, ConsoleColor.DarkRed, false);
        }
      }
    }

    public static void Write(Exception ex, bool assert = true, [CallerMemberName] string callerMemberName = "", [CallerFilePath] string callerFilePath = "", [CallerLineNumber] int callerLineNumber = 0) {
      // Exceptions whose message starts with "NoLog - " are not logged.
      if (ex.Message.StartsWith("NoLog - ")) {
        return;
      }
      Write($"Exception {ex.GetType().Name} in {callerMemberName} ({Path.GetFileName(callerFilePath)} #{callerLineNumber}): {ex.Message}\n{ex.StackTrace}", ConsoleColor.Red, assert);
    }

    internal static void Stop() {
    }

    public delegate void LogDelegate(string text, ConsoleColor? color);
  }
}
