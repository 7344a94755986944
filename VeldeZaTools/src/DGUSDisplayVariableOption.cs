namespace VeldeZa.Tools
{
    /// <summary>
    /// Codes for the Mode and Type bytes of a display variable record (DisplayVariableInfo).
    /// </summary>
    public static class DGUSDisplayVariableOption
    {
        /// <summary>
        /// Mode byte of a record.
        /// </summary>
        public enum Mode : byte
        {
            /// <summary>
            /// The variable is drawn over the page; the mode every display record uses.
            /// </summary>
            Overlay = 0x5A
        }

        /// <summary>
        /// Type byte of a record, which selects the description layout.
        /// </summary>
        public enum Type : byte
        {
            /// <summary>
            /// Variable icon: one icon of a consecutive id range per value.
            /// </summary>
            Icon = 0x00,

            /// <summary>
            /// Slider: one icon moved along a track in proportion to the value.
            /// </summary>
            Slider = 0x02
        }
    }
}
