namespace DGUSCore.Core
{
    /// <summary>
    /// An entry of Configs/CustomAddresses.json: a user variable with a negative ID and its
    /// pre-allocated VP address as hex text such as "0x5000".
    /// </summary>
    public class CustomAddressItem
    {
        public long ID { get; set; }
        public string Name { get; set; }
        public string Address { get; set; }
    }
}
