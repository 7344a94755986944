using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Dashboard-specific settings. Nothing here checks its values, so V_Begain may exceed V_End
    /// and AL_Begain may exceed AL_End. The variable range is int and can be negative, while the AL
    /// range is UInt16 and cannot.
    /// </summary>
    public class DDashboardWidgetAttrExtends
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
        //     表盘模式
        public UInt16 VP_Mode { get; set; }
        //
        // 摘要:
        //     显示模式
        public UInt16 Display_Mode { get; set; }
        //
        // 摘要:
        //     显示ALM
        public UInt16 AL_DIS { get; set; }
        //
        // 摘要:
        //     表盘图标地址
        public String Icon_Dial { get; set; }
        //
        // 摘要:
        //     变量起始值
        public int V_Begain { get; set; }
        //
        // 摘要:
        //     变量截止值
        public int V_End { get; set; }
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
        //     指针图标地址
        public String P_Icon { get; set; }
        //
        // 摘要:
        //     光亮起始值
        public UInt16 AL_Begain { get; set; }
        //
        // 摘要:
        //     光亮截止值
        public UInt16 AL_End { get; set; }
        //
        // 摘要:
        //     指针点X
        public double PIcon_XC { get; set; }
        //
        // 摘要:
        //     指针点Y
        public double PIcon_YC { get; set; }
        //
        // 摘要:
        //     指针方向宽值
        public double Icon_Width { get; set; }
        //
        // 摘要:
        //     指针方向高值
        public double Icon_Height { get; set; }
        //
        // 摘要:
        //     变量过滤值
        public UInt16 Filter_Set { get; set; }
        //
        // 摘要:
        //     指针图标起始变量
        public UInt16 PIcon_V { get; set; }
    }
    /// <summary>
    /// A full dashboard description pairs the shared base settings with the dashboard-specific
    /// ones. Both references start as null.
    /// </summary>
    public class DDashboardWidgetAttr
    {
        /// <summary>
        /// Settings shared with every widget type. This is null until assigned, so readers must
        /// check it or assign it first.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Dashboard-specific settings. This is null until assigned, like Base.
        /// </summary>
        public DDashboardWidgetAttrExtends Extends { get; set; }
    }
}
