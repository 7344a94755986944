using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Key return settings. Pic_On and Pic_Next are signed Int16, while the other widgets use int,
    /// so values above 32767 do not fit. Voice_ID and Keying_KV are UInt16 here, whereas they are
    /// int elsewhere. There are no SP or Auto_SP fields.
    /// </summary>
    public class DKeyBackWidgetAttrExtends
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
        public UInt16 VP_Mode { get; set; }
        //
        // 摘要:
        //     按下写入
        public UInt16 WriteBit { get; set; }
        //
        // 摘要:
        //     结束图标Id
        public Int16 Pic_Next { get; set; }
        //
        // 摘要:
        //     起始图标Id
        public Int16 Pic_On { get; set; }
        //
        // 摘要:
        //     按键图标
        public String Button_Icon { get; set; }
        //
        // 摘要:
        //     触摸反馈视觉设置
        public UInt16 KV { get; set; }
        //
        // 摘要:
        //     轮替时间
        public UInt16 P_Time { get; set; }
        //
        // 摘要:
        //     PIC 自动恢复
        public UInt16 Auto_Up { get; set; }
        //
        // 摘要:
        //     语音Id
        public UInt16 Voice_ID { get; set; }
        //
        // 摘要:
        //     启用语音ID
        public UInt16 Use_Voice_ID { get; set; }
        //
        // 摘要:
        //     按键视觉
        public UInt16 Keying_KV { get; set; }
        //
        // 摘要:
        //     启用按下方式
        public UInt16 Use_Keying_KV { get; set; }

    }
    /// <summary>
    /// Pairs the shared base settings with the key return settings. Both references start as null.
    /// </summary>
    public class DKeyBackWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Key-specific settings. This is null until assigned.
        /// </summary>
        public DKeyBackWidgetAttrExtends Extends { get; set; }
    }
}
