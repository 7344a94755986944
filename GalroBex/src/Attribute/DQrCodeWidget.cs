using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// QR code settings. Color0 and Color1 are UInt32, unlike the UInt16 colours of the other
    /// widgets, so values copied between the two forms must be converted and not simply truncated.
    /// SV starts as null.
    /// </summary>
    public class DQrCodeWidgetAttrExtends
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
        //     变量地址
        public String SV { get; set; }
        //
        // 摘要:
        //     增减模块大小
        public UInt16 Unit_Pixels { get; set; }
        //
        // 摘要:
        //     显示定界
        public int Fix_Mode { get; set; }
        //
        // 摘要:
        //     显示区域边框
        public int Display_Mode { get; set; }
        //
        // 摘要:
        //     背景色
        public UInt32 Color0 { get; set; }
        //
        // 摘要:
        //     二维码颜色
        public UInt32 Color1 { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the QR code settings. Both references start as null.
    /// </summary>
    public class DQrCodeWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// QR-specific settings. This is null until assigned.
        /// </summary>
        public DQrCodeWidgetAttrExtends Extends { get; set; }
    }
}
