/*
 * Holds one icon's id with either a file path or raw bytes, and orders icons by id.
 */
namespace VeldeZa.Tools
{
    public class IclIconInfo
    {
        public byte[] IconData;

        public IclIconInfo(ushort id, string path)
        {
            IconId = id;
            IconPath = path;
            IconData = null;
        }

        public IclIconInfo(ushort id, byte[] data)
        {
            IconId = id;
            IconPath = null;
            IconData = data;
        }
        public ushort IconId { get; set; }
        public string IconPath { get; set; }

        /// <summary>
        /// Ascending by IconId; any other object, including null, returns 1, so this instance sorts
        /// after it.
        /// </summary>
        public int CompareTo(object obj)
        {
            if (obj is IclIconInfo) //肯定是本类实体
            {
                if (IconId > ((IclIconInfo)obj).IconId) //升序排序,根据IconId的大小排序
                    return 1;
                if (IconId == ((IclIconInfo)obj).IconId)
                    return 0;
                return -1;
            }

            return 1;
        }
    }
}
