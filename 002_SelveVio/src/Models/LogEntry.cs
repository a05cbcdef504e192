/*
 * Holds one timestamped log line with an optional console colour and turns it into inline CSS and
 * fixed Bootstrap classes for display.
 */
namespace SelveVio.Models
{
    /// <summary>
    /// One line of System.Logging.Log; Color null is the default text colour.
    /// </summary>
    public record LogEntry(DateTime Time, string Text, ConsoleColor? Color);

    public static class LogEntryExtension
    {
        /// <summary>
        /// Three colours get hand-picked CSS names; any other falls back to its lowercased enum
        /// name, so DarkRed yields "color:darkred".
        /// </summary>
        public static string GetStyle(this LogEntry entry) => entry.Color switch
        {
            null => "",
            ConsoleColor.DarkYellow => "color:goldenrod",
            ConsoleColor.Green => "color:lime",
            ConsoleColor.Blue => "color:dodgerblue",
            var color => "color:" + color.ToString().ToLowerInvariant()
        };

        public static string GetClass(this LogEntry entry) => "py-0 px-2 bg-dark text-white";
    }
}
