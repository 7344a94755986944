using System.Collections.Generic;

namespace TalreNia.Controls
{
    /// <summary>
    /// Options and selected position of a ComboBox filled from string resources. The ComboBox
    /// binds SelectedIndex two-way; there is no change notification, so the control only pushes
    /// into this object.
    /// </summary>
    public class ComboBoxData
    {
        public List<string> Options { get; set; }
        public int SelectedIndex { get; set; }
    }
}
