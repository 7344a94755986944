using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Progress bar settings. V_Min, V_Max and V_Init are UInt16, so none can be negative, and
    /// nothing checks that V_Min is at most V_Init and V_Init at most V_Max. The summaries of
    /// Color0 and Color1 are labelled 2 and 1, the reverse of the field names, so go by the field,
    /// not the number. Auto_SP and Auto_Up are different fields: Auto_Up is int while the other
    /// keying fields are UInt16. Display_Unit starts as null.
    /// </summary>
    public class DProgressBarWidgetAttrExtends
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
        //     颜色2
        public UInt16 Color0 { get; set; }
        //
        // 摘要:
        //     颜色1
        public UInt16 Color1 { get; set; }
        //
        // 摘要:
        //     颜色反转值
        public UInt16 Color2 { get; set; }
        //
        // 摘要:
        //     进度条最大值
        public UInt16 V_Max { get; set; }
        //
        // 摘要:
        //     进度条最小值
        public UInt16 V_Min { get; set; }
        //
        // 摘要:
        //     进度条初始值
        public UInt16 V_Init { get; set; }
        //
        // 摘要:
        //     修满背景颜色
        public UInt16 Fill_Background { get; set; }
        //
        // 摘要:
        //     显示边框
        public UInt16 Display_Border { get; set; }
        //
        // 摘要:
        //     显示方向
        public UInt16 Disp_Dir { get; set; }
        //
        // 摘要:
        //     数据类型
        public UInt16 Data_Type { get; set; }
        //
        // 摘要:
        //     修改最大值
        public UInt16 VP_RT { get; set; }
        //
        // 摘要:
        //     启用触控调节
        public UInt16 EnableTouch { get; set; }
        //
        // 摘要:
        //     按下方式
        public UInt16 Keying_KV { get; set; }
        //
        // 摘要:
        //     语音Id
        public UInt16 Voice_ID { get; set; }
        //
        // 摘要:
        //     启用语音瑞ID
        public UInt16 Use_Voice_ID { get; set; }
        //
        // 摘要:
        //     启用按下方式
        public UInt16 Use_Keying_KV { get; set; }
        //
        // 摘要:
        //     PIC自动恢复
        public int Auto_Up { get; set; }
        //
        // 摘要:
        //     数据显示
        public UInt16 Show_Data { get; set; }
        //
        // 摘要:
        //     速显示模式
        public UInt16 Show_Mode { get; set; }
        //
        // 摘要:
        //     显示位置
        public UInt16 Data_Position { get; set; }
        //
        // 摘要:
        //     字体ID
        public int Font0_ID { get; set; }
        //
        // 摘要:
        //     水平间距
        public UInt16 Font_Hor { get; set; }
        //
        // 摘要:
        //     文字颜色
        public UInt16 Colour1 { get; set; }
        //
        // 摘要:
        //     对齐模式
        public UInt16 ALN_Mode { get; set; }
        //
        // 摘要:
        //     单位
        public string Display_Unit { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the progress bar settings. Both references start as
    /// null.
    /// </summary>
    public class DProgressBarWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Bar-specific settings. This is null until assigned.
        /// </summary>
        public DProgressBarWidgetAttrExtends Extends { get; set; }
    }
}
