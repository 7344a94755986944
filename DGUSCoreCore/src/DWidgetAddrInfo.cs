namespace DGUSCore.Core
{
    /// <summary>
    /// An addressed variable as the designer lists it: a widget's VP and SP, or a system variable
    /// (negative ID) from SystemVariables.json. Addresses are hex text such as "0x1000"; ND is the
    /// name, for system variables a language resource key.
    /// </summary>
    public class DWidgetAddrInfo
    {
        public long ID { get; set; }
        public int PageId { get; set; }
        public string Type { get; set; }
        public string Classification { get; set; }
        public string ND { get; set; }
        public string VP { get; set; }
        public string SP { get; set; }
        public string KV { get; set; }
        public bool IsSelected { get; set; }
    }
}
