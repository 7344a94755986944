using System.Collections.Generic;

namespace VeldeZa.Tools
{
    public class DisplayVariableInfo
    {
        /// <summary>
        /// Mode byte of a text display record; display records all use 0x5A.
        /// </summary>
        public const byte Mode_Text = 0x5A;

        public DisplayVariableInfo()
        {
            PageId = 0;
            Mode = 0;
            // 0xFF means "no variable data" per the Type notes below, so a new entry starts out
            // filtered.
            Type = 0xFF;
            // 0xFFFF starts SP at its default placeholder value.
            SP = 0xFFFF;
            LenDsc = 0;
            VP = 0;
            // Fixed 24-byte buffer matching the maximum file-name length; LenDsc gives the used
            // part.
            Description = new byte[24];
            // Both lists start empty rather than null, so callers can add without checking.
            FileIdRecords = new List<FileIdRecord>();
            IconIdRecords = new List<IconIdRecord>();

        }
        //PIC ID,并不用于卷页切换, 主要的用途是，可以直接显示在显示屏大页面上
        public ushort PageId
        {
            get;
            set;
        }
        //在卷页切换时，用"SetCurPage"函数 set 指定卷页窗口(页面)ID
        //mode=1：身份ID， 实际数据存放表也是使用身份ID标识数据，所以不能出现两个一样的身份ID
        //mode=0：页面ID，实际数据是共用一张表，身份ID等于页面ID的数据，会在页面Set此页面时上载，其他页面ID显示在SP=0的卷页窗口中
        public byte Mode
        {
            get;
            set;
        }
        //变量数据类型：
        //如果为0xFF，表示无变量数据，在v58上载后会被筛选掉，存储出来的数据里就没有这条数据；
        //如果为0xFE，此条上载消息后面带有额外数据；1笔额外数据一条记录
        public byte Type
        {
            get;
            set;
        }
        //如果为0xFF：不允许被激活(快照), 工具会带出错误提示warning                        
        //如果为0xFE：立即上载
        //正常情况下不会有这个SP
        public ushort SP
        {
            get;
            set;
        }
        //显示变量文件名的长度
        public ushort LenDsc
        {
            get;
            set;
        }
        //变量文件虚拟地址（起始地址）
        public ushort VP
        {
            get;
            set;
        }
        //变量文件名数据（最大24byte）
        public byte[] Description;
        //当type为0xFE的时候，IDLen和ID是对{变量ID}表的校对
        //即当变量ID修改后，会检查id和{变量ID}的位置处是否是相同的ID，
        //{变量ID}为用户收集的用到的ID
        public List<FileIdRecord> FileIdRecords;
        //当Type 为0xFE的时候，IDlen 不为零， ID 为 Icon 的ID， 在变量存储时需要检查
        public List<IconIdRecord> IconIdRecords
        {
            get;
            set;
        }
    }
}
