/*
 * Builds the 18-byte configuration record for the 0x0005 special instruction from the settings of
 * a historical-data widget or an alarm-display widget. Each config class copies the database ID,
 * the line and the page-turning control address from its widget attributes into a CMD_0005_ST. It
 * leaves the time addresses and page counters at zero, derives the first display address from VP,
 * and serializes the record with ToBytes.
 */
using System.Collections.Generic;
using VeldeZa.Tools;
using GalroBex.Attribute;
using static DGUSUtility.Tools.ByteArrayHelper;

namespace DGUSCore.Core
{
    public partial class DCoreProject
    {
        /// <summary>
        /// Fixed record of nine 16-bit fields. ToBytes writes them in declaration order, so a new
        /// field needs both a larger buffer and its own offset there.
        /// </summary>
        public class CMD_0005_ST
        {
            public ushort cmd_id = 0x0005;
            public ushort file_id; //数据库ID
            public ushort line_num; //数据行
            public ushort start_time_vp_addr; //开始时间-写入地址
            public ushort end_time_vp_addr; //结束时间-写入地址
            public ushort ctrl_vp_addr; //控件操作地址
            public ushort start_dis_vp_addr; //起始显示地址
            public ushort all_page; //显示组件总页码
            public ushort now_page; //显示组件当前页码

            public byte[] ToBytes()
            {
                // 9 × 2 = 18 bytes, and field n lands at offset 2n; for example, ctrl_vp_addr is
                // the sixth field, at offset 10. Byte order is decided by WriteUInt16.
                var output = new byte[sizeof(ushort) * 9];
                WriteUInt16(ref output, 0, cmd_id);
                WriteUInt16(ref output, 2, file_id);
                WriteUInt16(ref output, 4, line_num);
                WriteUInt16(ref output, 6, start_time_vp_addr);
                WriteUInt16(ref output, 8, end_time_vp_addr);
                WriteUInt16(ref output, 10, ctrl_vp_addr);
                WriteUInt16(ref output, 12, start_dis_vp_addr);
                WriteUInt16(ref output, 14, all_page);
                WriteUInt16(ref output, 16, now_page);
                return output;
            }
        }

        public class HistoricalDataInstructionConfig : SpecialInstructionConfigBase
        {
            public DHistoricalDataWidgetAttr Attr { get; set; }
            public override SpecialInstructionType Type => SpecialInstructionType.HistoricalDataDownload;

            public override byte[] GenerateConfigData()
            {
                // The control address is sent only when page turning is enabled, otherwise 0.
                // Display data starts (Column + 2) title blocks past VP: with VP 0x1000, Column 3
                // and Len_Title 4, that is 0x1000 + 5 × 4 = 0x1014. In the default unchecked
                // context the cast keeps only the low 16 bits if the sum passes 65535.
                var command = new CMD_0005_ST
                {
                    file_id = Attr.Extends.Database_ID,
                    line_num = Attr.Extends.Line,
                    start_time_vp_addr = 0,
                    end_time_vp_addr = 0,
                    ctrl_vp_addr = (ushort)(Attr.Extends.Page_Turning != 0 ? Attr.Extends.Control_Address : 0),
                    start_dis_vp_addr = (ushort)(VP + (Attr.Extends.Column + 2) * Attr.Extends.Len_Title),
                    all_page = 0,
                    now_page = 0
                };

                return command.ToBytes();
            }
        }

        public class AlarmDisplayInstructionConfig : SpecialInstructionConfigBase
        {
            public DAlarmDisplayWidgetAttr Attr { get; set; }
            public override SpecialInstructionType Type => SpecialInstructionType.HistoricalDataDownload;

            public override byte[] GenerateConfigData()
            {
                // Same record as the historical-data config, except that the display start skips a
                // fixed five title blocks. For example, VP 0x2000 with Len_Title 6 gives 0x2000 +
                // 30 = 0x201E.
                var command = new CMD_0005_ST
                {
                    file_id = Attr.Extends.Database_ID,
                    line_num = Attr.Extends.Line,
                    start_time_vp_addr = 0,
                    end_time_vp_addr = 0,
                    ctrl_vp_addr = (ushort)(Attr.Extends.Page_Turning != 0 ? Attr.Extends.Control_Address : 0),
                    start_dis_vp_addr = (ushort)(VP +  5 * Attr.Extends.Len_Title), // 5: 固定显示5列
                    all_page = 0,
                    now_page = 0
                };

                return command.ToBytes();
            }
        }

        /// <summary>
        /// 从 JSON 加载的系统变量容器
        /// </summary>
        private class SystemVariablesData
        {
            public List<DWidgetAddrInfo> SystemVariables { get; set; }
        }

    }
}
