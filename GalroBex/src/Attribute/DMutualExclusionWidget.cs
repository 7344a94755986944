using System;
using System.Collections.Generic;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Mutual exclusion icon settings. This uses the same DIconDisplayIconInfo pairs as the icon
    /// display widget. Icons starts as null rather than empty, and nothing rejects entries with
    /// duplicate values.
    /// </summary>
    public class DMutualExclusionWidgetAttrExtends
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
        //     图标伽马值
        public UInt16 ICON_Gamma { get; set; }
        //
        // 摘要:
        //     图片伽马值
        public UInt16 PIC_Gamma { get; set; }
        //
        // 摘要:
        //     图标变量显示
        public UInt16 Icon_Value { get; set; }

    }
    /// <summary>
    /// Pairs the shared base settings with the mutual exclusion settings. Both references start as
    /// null.
    /// </summary>
    public class DMutualExclusionWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Widget-specific settings. This is null until assigned.
        /// </summary>
        public DMutualExclusionWidgetAttrExtends Extends { get; set; }
    }
}
