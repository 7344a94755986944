using System;
using System.Collections.Generic;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Dropdown menu settings. There are no SP or Auto_SP fields. Text_Items starts as null rather
    /// than empty, so code that reads it must guard against null. Nothing ties Total_Num to the
    /// number of entries in Text_Items, so the two can disagree.
    /// </summary>
    public class DDropdownMenuWidgetAttrExtends
    {
        /// <summary>
        /// 序号N
        /// </summary>
        public String ND { get; set; }
        /// <summary>
        /// VP地址空间
        /// </summary>
        public UInt16 VP_Located { get; set; }
        /// <summary>
        /// A_CommunicationType
        /// </summary>
        public UInt16 Device_ID { get; set; }
        /// <summary>
        /// VP数据位数
        /// </summary>
        public UInt16 VP_Data_Type { get; set; }
        /// <summary>
        /// A_UserVP
        /// </summary>
        public UInt16 VP { get; set; }
        /// <summary>
        /// A_VPDot
        /// </summary>
        public UInt16 VP_Dp { get; set; }
        /// <summary>
        /// 绑定地址ID
        /// </summary>
        public long Bound_ID { get; set; }

        //
        // 摘要:
        //     按键模式
        public int VP_Mode { get; set; }
        //
        // 摘要:
        //     按键视觉
        public int Keying_KV { get; set; }
        //
        // 摘要:
        //     语音Id
        public int Voice_ID { get; set; }
        //
        // 摘要:
        //     启用语音ID
        public UInt16 Use_Voice_ID { get; set; }
        //
        // 摘要:
        //     启用按下方式
        public UInt16 Use_Keying_KV { get; set; }
        //
        // 摘要:
        //     写入位
        public UInt16 Write_Bit { get; set; }
        //
        // 摘要:
        //     PIC 自动恢复
        public int Auto_Up { get; set; }
        //
        // 摘要:
        //     文本列表文字
        public List<String> Text_Items { get; set; }
        //
        // 摘要:
        //     对齐模式
        public UInt16 ALN_Mode { get; set; }
        //
        // 摘要:
        //     菜单数量
        public UInt16 Total_Num { get; set; }
        //
        // 摘要:
        //     菜单起始值
        public UInt16 Menu_Value { get; set; }
        //
        // 摘要:
        //     下拉图标
        public int Pic_Item { get; set; }
        //
        // 摘要:
        //     字库ID
        public int Font_ID { get; set; }
        //
        // 摘要:
        //     文字颜色
        public UInt16 Text_Color { get; set; }
        //
        // 摘要:
        //     背景颜色
        public UInt16 Background_Color { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the dropdown menu settings. Both references start as
    /// null.
    /// </summary>
    public class DDropdownMenuWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Menu-specific settings. This is null until assigned.
        /// </summary>
        public DDropdownMenuWidgetAttrExtends Extends { get; set; }
    }
}
