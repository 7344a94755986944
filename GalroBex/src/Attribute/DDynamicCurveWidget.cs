using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Dynamic curve settings. This type has no VP address fields: the data source is chosen
    /// through CHANEL. Every numeric value is UInt16, so scale factors and intervals can be zero
    /// and are never negative.
    /// </summary>
    public class DDynamicCurveWidgetAttrExtends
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

        // 摘要:
        //     选择通道
        public UInt16 CHANEL { get; set; }
        //
        // 摘要:
        //     Y轴中线
        public UInt16 Y_Central { get; set; }
        //
        // 摘要:
        //     中线值
        public UInt16 VD_Central { get; set; }
        //
        // 摘要:
        //     Y轴放大系数
        public UInt16 MUL_Y { get; set; }
        //
        // 摘要:
        //     X轴方向间隔
        public UInt16 Dis_HOR { get; set; }
        //
        // 摘要:
        //     线条显示模式
        public UInt16 Line_Mode { get; set; }
        //
        // 摘要:
        //     间隔像素值
        public UInt16 Pixel_Scale { get; set; }
        //
        // 摘要:
        //     显示模式
        public UInt16 Display_Mode { get; set; }
        //
        // 摘要:
        //     颜色代码模式
        public UInt16 Color_Mode { get; set; }
        //
        // 摘要:
        //     颜色代码
        public UInt16 Color_Value { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the curve settings. Both references start as null.
    /// </summary>
    public class DDynamicCurveWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Curve-specific settings. This is null until assigned.
        /// </summary>
        public DDynamicCurveWidgetAttrExtends Extends { get; set; }
    }
}
