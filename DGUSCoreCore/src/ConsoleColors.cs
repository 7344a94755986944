namespace DGUSCore.Core
{
    /// <summary>
    /// ANSI escape sequences that colour a log line in a console.
    /// </summary>
    public static class ConsoleColors
    {
        public const string Red = "\u001b[31m";
        public const string Reset = "\u001b[0m";
    }
}
