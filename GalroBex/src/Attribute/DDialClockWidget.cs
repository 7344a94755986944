using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Dial clock settings: a dial image plus hour, minute and second hand images. Each hand has
    /// its own centre point and its own width and height. The numeric suffixes are fixed: 1 is the
    /// hour hand, 2 the minute hand and 3 the second hand. Icon paths start as null, and the
    /// numbers start at zero.
    /// </summary>
    public class DDialClockWidgetAttrExtends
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
        //     表盘图标地址
        public String Icon_Dial { get; set; }
        //
        // 摘要:
        //     表盘中心点X
        public double Icon_DialXC { get; set; }
        //
        // 摘要:
        //     表盘中心点Y
        public double Icon_DialYC { get; set; }
        //
        // 摘要:
        //     时针图标地址
        public String Icon_Hour { get; set; }
        //
        // 摘要:
        //     时针图标中心点X
        public double Icon_HourXC { get; set; }
        //
        // 摘要:
        //     时针图片中心点Y
        public double Icon_HourYC { get; set; }
        //
        // 摘要:
        //     时针方向宽度
        public double Icon1_Width { get; set; }
        //
        // 摘要:
        //     时针方向高度
        public double Icon1_Height { get; set; }
        //
        // 摘要:
        //     分针图标地址
        public String Icon_Minute { get; set; }
        //
        // 摘要:
        //     分针图标中心点X
        public double Icon_MinuteXC { get; set; }
        //
        // 摘要:
        //     分针图标中心点Y
        public double Icon_MinuteYC { get; set; }
        //
        // 摘要:
        //     分针方向宽度
        public double Icon2_Width { get; set; }
        //
        // 摘要:
        //     分针方向高度
        public double Icon2_Height { get; set; }
        //
        // 摘要:
        //     秒针图标地址
        public String Icon_Second { get; set; }
        //
        // 摘要:
        //     秒针图标中心点X
        public double Icon_SecondXC { get; set; }
        //
        // 摘要:
        //     秒针图标中心点Y
        public double Icon_SecondYC { get; set; }
        //
        // 摘要:
        //     秒针方向宽度
        public double Icon3_Width { get; set; }
        //
        // 摘要:
        //     秒针方向高度
        public double Icon3_Height { get; set; }

    }
    /// <summary>
    /// Pairs the shared base settings with the dial clock settings. Both references start as null
    /// and must be set before use.
    /// </summary>
    public class DDialClockWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Clock-specific settings. This is null until assigned.
        /// </summary>
        public DDialClockWidgetAttrExtends Extends { get; set; }
    }
}
