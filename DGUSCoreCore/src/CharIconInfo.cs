using DGUSUtility.Common;

namespace DGUSCore.Core
{
    /// <summary>
    /// One character icon of a UIC font page: the area of the page image (corners, right and
    /// bottom exclusive) that is shown for character code Key of icon font FontId.
    /// </summary>
    public class CharIconInfo
    {
        public byte FontId { get; set; }
        public byte Key { get; set; }
        public DRect Rect { get; set; }
    }
}
