using System;
using System.Collections.Generic;

namespace GalroBex.Attribute
{
    /// <summary>
    /// A single value-to-icon pair. The dynamic data, icon display and mutual exclusion widgets use
    /// it in their Icons lists. Nothing prevents two entries with the same Value, and Icon starts
    /// as null.
    /// </summary>
    public class DIconDisplayIconInfo
    {
        /// <summary>
        /// The variable value that selects this icon. It is UInt16, so it ranges from 0 to 65535.
        /// </summary>
        public UInt16 Value { get; set; }
        public String Icon { get; set; }
    }
    /// <summary>
    /// Icon display settings. The mode fields come first, before the shared ND/VP block, so the
    /// declaration order differs from the other widgets. Icons starts as null rather than empty.
    /// V_Max is UInt16 and has no paired minimum in this type.
    /// </summary>
    public class DIconDisplayWidgetAttrExtends
    {
        //
        // 摘要:
        //     图标显示类型
        public UInt16 Icon_Type { get; set; }
        //
        // 摘要:
        //     切换条件
        public UInt16 Sw_Cond { get; set; }
        //
        // 摘要:
        //     最大范围
        public UInt16 V_Max { get; set; }
        //
        // 摘要:
        //     过渡图片切换时间
        public UInt16 Time { get; set; }
        //
        // 摘要:
        //     动图切换模式
        public UInt16 Anim_Mode { get; set; }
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
        //     辅助变量
        public UInt16 VP_AUX { get; set; }
        //
        // 摘要:
        //     图标变量显示
        public List<DIconDisplayIconInfo> Icons { get; set; }

        //
        // 摘要:
        //     变量过滤值
        public UInt16 Filter_Set { get; set; }
        //
        // 摘要:
        //     合层模式
        public UInt16 Layer_Mode { get; set; }
        //
        // 摘要:
        //     自动恢复初始图标
        public UInt16 Reset_Icon_En { get; set; }
        //
        // 摘要:
        //     图标伽马值
        public UInt16 ICON_Gamma { get; set; }
        //
        // 摘要:
        //     图片伽马值
        public UInt16 PIC_Gamma { get; set; }
        //
        // 摘要:
        //     切换到最后一张图标后的行为
        public UInt16 Icon_End { get; set; }
        //
        // 摘要:
        //     动图切换变量
        public UInt16 Icon_Value { get; set; }
        //
        // 摘要:
        //     位图显示模式
        public UInt16 Act_Bit_Set { get; set; }
        //
        // 摘要:
        //     图标移动对齐方式
        public UInt16 Move_Mode { get; set; }
        //
        // 摘要:
        //     图标移动距离
        public UInt16 DIS_MOV { get; set; }

    }
    /// <summary>
    /// Pairs the shared base settings with the icon display settings. Both references start as
    /// null.
    /// </summary>
    public class DIconDisplayWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Icon-specific settings. This is null until assigned.
        /// </summary>
        public DIconDisplayWidgetAttrExtends Extends { get; set; }
    }
}
