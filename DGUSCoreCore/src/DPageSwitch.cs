namespace DGUSCore.Core
{
    /// <summary>
    /// How the first page is opened, stored under GlobalParamType.DPageSwitch: directly, or after
    /// the boot animation.
    /// </summary>
    public enum DPageSwitch
    {
        Normal,
        WithSplashScreen,
    }
}
