using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// GTF display settings. Despite their names, Display_Mode_6 and Display_Mode_7 are summarised
    /// as coordinate points, while Display_Mode_5 is the display mode. SV is a string that starts
    /// as null. All other values are UInt16 and start at zero.
    /// </summary>
    public class DGtfDisplayWidgetAttrExtends
    {

        /// <summary>
        /// 序号N
        /// </summary>
        public String ND { get; set; }

        /// <summary>
        /// A_SP_Available 
        /// </summary>
        public UInt16 SP { get; set; }
        /// <summary>
        /// A_AutoSP_Available 
        /// </summary>
        public UInt16 Auto_SP { get; set; }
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
        /// Type byte of the widget's ShowFile record (DisplayVariableInfo.Type).
        /// </summary>
        public UInt16 CspID { get; set; }
        /// <summary>
        /// 绑定地址ID
        /// </summary>
        public long Bound_ID { get; set; }


        //
        // 摘要:
        //     VP地址
        public String SV { get; set; }
        //
        // 摘要:
        //     字体ID0
        public UInt16 Font_ID { get; set; }
        //
        // 摘要:
        //     图标类型
        public UInt16 Icon_Lib { get; set; }
        //
        // 摘要:
        //     GTF坐标点One
        public UInt16 Display_Mode_6 { get; set; }
        //
        // 摘要:
        //     GTF坐标点two
        public UInt16 Display_Mode_7 { get; set; }
        //
        // 摘要:
        //     GTF显示模式
        public UInt16 Display_Mode_5 { get; set; }
        //
        // 摘要:
        //     水平间距
        public UInt16 HOR_Dis { get; set; }
        //
        // 摘要:
        //     垂直间距
        public UInt16 VER_Dis { get; set; }
        //
        // 摘要:
        //     对齐模式
        public UInt16 ALN_Mode { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the GTF display settings. Both references start as null.
    /// </summary>
    public class DGtfDisplayWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// GTF-specific settings. This is null until assigned.
        /// </summary>
        public DGtfDisplayWidgetAttrExtends Extends { get; set; }
    }
}
