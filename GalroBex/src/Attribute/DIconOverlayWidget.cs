using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Icon overlay settings. Apart from the shared address block, every value is UInt16 and starts
    /// at zero.
    /// </summary>
    public class DIconOverlayWidgetAttrExtends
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
        /// 绑定地址ID
        /// </summary>
        public long Bound_ID { get; set; }

        //
        // 摘要:
        //     图层伽马值
        public UInt16 ICON_Gamma { get; set; }
        //
        // 摘要:
        //     显示模式
        public UInt16 Display_Mode { get; set; }
        //
        // 摘要:
        //     变量过滤值
        public UInt16 Filter_Set { get; set; }
        //
        // 摘要:
        //     JPG格式
        public UInt16 JPEG_Format { get; set; }
        //
        // 摘要:
        //     图层页选择
        public UInt16 VP_Page { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the icon overlay settings. Both references start as
    /// null.
    /// </summary>
    public class DIconOverlayWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Overlay-specific settings. This is null until assigned.
        /// </summary>
        public DIconOverlayWidgetAttrExtends Extends { get; set; }
    }
}
