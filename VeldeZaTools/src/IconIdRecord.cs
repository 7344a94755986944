/*
 * Holds an offset, a 32-bit mask and an original 16-bit ID, all set by the constructor, plus an
 * UpdatedId that stays 0 until assigned.
 */
namespace VeldeZa.Tools
{
    public class IconIdRecord
    {
        public IconIdRecord(int offset, uint mask, ushort originalId)
        {
            this.Offset = offset;
            this.Mask = mask;
            this.OriginalId = originalId;
        }
        public int Offset
        {
            get;
            set;
        }
        public uint Mask
        {
            get;
            set;
        }
        public ushort OriginalId
        {
            get;
            set;
        }
        public ushort UpdatedId
        {
            get;
            set;
        }
    }
}
