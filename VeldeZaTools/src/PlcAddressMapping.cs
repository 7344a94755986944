/*
 * A plain address-mapping record with page and numeric id fields; it has only auto-properties and
 * does no validation or conversion.
 */
namespace VeldeZa.Tools
{
    public class PlcAddressMapping
    {
        /// <summary>
        /// RTC、光感等盲判断使用的地址
        /// </summary>
        public ushort VP { get; set; }
        public ushort VP_Write  { get; set; }
        public ushort VP_Dp { get; set; }
        public ushort Device_ID { get; set; }
        public ushort VP_Data_Type { get; set; }
        public ushort AddressLen { get; set; }
        public int PageId { get; set; }
        public uint Id { get; set; }
    }
}
