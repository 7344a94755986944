namespace VeldeZa.Tools
{
    /// <summary>
    /// Look of a dropdown menu image: a plain item, or an item with the dropdown arrow strip on
    /// its right.
    /// </summary>
    public enum DropdownStyle
    {
        Normal,
        WithDropdownArrow,

        /// <summary>
        /// The rows of the opened list.
        /// </summary>
        ListStyle = Normal,
        /// <summary>
        /// The closed menu that shows the selected item.
        /// </summary>
        MenuItemStyle = WithDropdownArrow
    }
}
