/*
 * Plain data holder pairing a font library's ID and name with its file path, for showing in the
 * UI.
 */
namespace DGUSCore.Core
{
    /// <summary>
    /// 字库引用项，用于在界面上展示当前工程中被 FontNode 引用的字库束缚情况
    /// </summary>
    public class FontReferenceItem
    {
        public int Id { get; set; }
        public string Name { get; set; }
        public string FilePath { get; set; }
    }
}
