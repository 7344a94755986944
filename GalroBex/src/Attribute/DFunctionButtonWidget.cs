using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Function button settings. The same type serves several button behaviours, so many fields
    /// apply only for particular values of Button_Type. There are three groups of content settings:
    /// VP1S/VP1T/LEN1/VALUE1 for the single-press mode, the 2 group for the continuous-press mode
    /// and the 3 group for TP_OFF. Each VALUE is a string and starts as null. The menu region is
    /// given by Menu_XS/Menu_YS to Menu_XE/Menu_YE as doubles, and nothing checks that the start
    /// lies before the end. V_Min, V_Max and Adj_Step are int with no range check, so a zero or
    /// negative step is accepted as is. Keying_KV and KV are separate fields that carry the same
    /// summary.
    /// </summary>
    public class DFunctionButtonWidgetAttrExtends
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
        //     按钮类型
        public int Button_Type { get; set; }
        //
        // 摘要:
        //     按键模式
        public int VP_Mode { get; set; }
        //
        // 摘要:
        //     按键视觉
        public int Keying_KV { get; set; }
        //
        // 摘要:
        //     语音Id
        public int Voice_ID { get; set; }
        //
        // 摘要:
        //     启用语音ID
        public UInt16 Use_Voice_ID { get; set; }
        //
        // 摘要:
        //     启用按下方式
        public UInt16 Use_Keying_KV { get; set; }
        //
        // 摘要:
        //     按键视觉
        public int KV { get; set; }
        //
        // 摘要:
        //     满按键视觉
        public int Full_Key { get; set; }
        //
        // 摘要:
        //     写入位
        public UInt16 Write_Bit { get; set; }
        //
        // 摘要:
        //     PIC 自动恢复
        public int Auto_Up { get; set; }
        //
        // 摘要:
        //     按钮图标
        public String Button_Icon { get; set; }
        //
        // 摘要:
        //     起始图标Id
        public int Pic_On { get; set; }
        //
        // 摘要:
        //     结束图标Id
        public int Pic_Next { get; set; }
        //
        // 摘要:
        //     轮替时间
        public int P_Time { get; set; }
        //
        // 摘要:
        //     位图地址
        public int Bit_Pos { get; set; }
        //
        // 摘要:
        //     变量调节模式
        public int Adj_Mode { get; set; }
        //
        // 摘要:
        //     菜单图标
        public int Pic_Menu { get; set; }
        //
        // 摘要:
        //     菜单起始坐标点 X 值
        public double Menu_XS { get; set; }
        //
        // 摘要:
        //     菜单起始坐标点 Y 值
        public double Menu_YS { get; set; }
        //
        // 摘要:
        //     菜单结束坐标点 X 值
        public double Menu_XE { get; set; }
        //
        // 摘要:
        //     菜单结束坐标点 Y 值
        public double Menu_YE { get; set; }
        //
        // 摘要:
        //     菜单显示坐标点 X 值
        public double Disp_MenuX { get; set; }
        //
        // 摘要:
        //     菜单显示坐标点 Y 值
        public double Disp_MenuY { get; set; }
        //
        // 摘要:
        //     菜单过滤值
        public int Filter_Set { get; set; }
        //
        // 摘要:
        //     数值调节键显示模式
        public int Return_Mode { get; set; }
        //
        // 摘要:
        //     数值调节键变量显示下限值
        public int V_Min { get; set; }
        //
        // 摘要:
        //     数值调节键变量显示上限值
        public int V_Max { get; set; }
        //
        // 摘要:
        //     数值调节键步长
        public int Adj_Step { get; set; }
        //
        // 摘要:
        //     按键控制模式
        public int Key_Mode { get; set; }
        //
        // 摘要:
        //     TP_ON(PAGE)/ON(按下有效一次)时内容控制模式
        public int TP_ON_Mode { get; set; }
        //
        // 摘要:
        //     VP1_S
        public int VP1S { get; set; }
        //
        // 摘要:
        //     VP1TYPE
        public int VP1T { get; set; }
        //
        // 摘要:
        //     LEN1
        public int LEN1 { get; set; }
        //
        // 摘要:
        //     VALUE1
        public String VALUE1 { get; set; }
        //
        // 摘要:
        //     TP_ON(PAGE)/ON(按下有效连续)时内容控制模式
        public int TP_ON_Continue_Mode { get; set; }
        //
        // 摘要:
        //     VP2_S
        public int VP2S { get; set; }
        //
        // 摘要:
        //     VP2TYPE
        public int VP2T { get; set; }
        //
        // 摘要:
        //     LEN2
        public int LEN2 { get; set; }
        //
        // 摘要:
        //     VALUE2
        public String VALUE2 { get; set; }
        //
        // 摘要:
        //     TP_OFF模式
        public int TP_OFF_Mode { get; set; }
        //
        // 摘要:
        //     VP3_S
        public int VP3S { get; set; }
        //
        // 摘要:
        //     VP3TYPE
        public int VP3T { get; set; }
        //
        // 摘要:
        //     LEN3
        public int LEN3 { get; set; }
        //
        // 摘要:
        //     VALUE3
        public String VALUE3 { get; set; }
        //
        // 摘要:
        //     PAGE ID/ICON ID
        public int TP_Page_ID_ICON { get; set; }
        //
        // 摘要:
        //     滑动速度
        public int Speed_Slide { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the function button settings. Both references start as
    /// null.
    /// </summary>
    public class DFunctionButtonWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Button-specific settings. This is null until assigned.
        /// </summary>
        public DFunctionButtonWidgetAttrExtends Extends { get; set; }
    }
}
