namespace TalreNia
{
    /// <summary>
    /// Settings the controls read from the program that hosts them. The host sets them before it
    /// shows a control.
    /// </summary>
    public static class App
    {
        /// <summary>
        /// Folder of the open project. NetCommDevice saves Configs\ConfigFile.bin under it, and
        /// saves nothing while it is null or empty.
        /// </summary>
        public static string ProjectDir { get; set; }

        /// <summary>
        /// Interface language. DataTableControl loads Debug.ini for "Chinese" and Debug_EN.ini for
        /// any other value.
        /// </summary>
        public static string CurrentLanguage { get; set; } = "Chinese";
    }
}
