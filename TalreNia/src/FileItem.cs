namespace TalreNia.Controls
{
    /// <summary>
    /// Represents a file item in the ListView
    /// </summary>
    public class FileItem
    {
        /// <summary>
        /// Plain settable properties with no change notification, so the list shows edits only when
        /// it is refreshed.
        /// </summary>
        public string FileName { get; set; }
        public string Status { get; set; }
        public string FilePath { get; set; }
        public int FileCategory { get; set; }
        public int FileNumber { get; set; }
    }
}
