namespace TalreNia.Controls
{
    /// <summary>
    /// Represents a log item in the ListView
    /// </summary>
    public class LogItem
    {
        /// <summary>
        /// Timestamp is stored as text, so entries sort as strings.
        /// </summary>
        public string Timestamp { get; set; }
        public string Direction { get; set; }
        public string Data { get; set; }
    }
}
