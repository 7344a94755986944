namespace DGUSCore.Core
{
    /// <summary>
    /// Results of the core service: 0 is success, as for the methods it hands on to.
    /// </summary>
    public enum DCoreError
    {
        E_CORE_SUCCESSD = 0,
        E_CORE_ERROR_PNF = -1,
    }
}
