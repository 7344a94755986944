using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Keyboard entry settings. The entry area for the first screen is given by Scan0 start and end
    /// points, the second screen by a Scan1 start point only, and the keyboard by Area_KB start and
    /// end points plus a display point. Nothing checks that any start point lies before its end
    /// point. V_Min and V_Max bound the entered value, but nothing here enforces them, whatever
    /// Limits_En holds. SV and Button_Icon start as null.
    /// </summary>
    public class DKeyboardEntryWidgetAttrExtends
    {
        /// <summary>
        /// Color1 and Color2 are public fields, not properties, so tools that only look at
        /// properties will miss them.
        /// </summary>
        public UInt16 Color1;
        public UInt16 Color2;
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
        public int VP_Mode { get; set; }
        //
        // 摘要:
        //     输入类型
        public int Input_Type { get; set; }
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
        //     PIC 自动恢复
        public int Auto_Up { get; set; }
        //
        // 摘要:
        //     整数长度
        public int NUM_I { get; set; }
        //
        // 摘要:
        //     小数长度
        public int NUM_F { get; set; }
        //
        // 摘要:
        //     光标图标
        public int Pic_On { get; set; }
        //
        // 摘要:
        //     按钮图标
        public String Button_Icon { get; set; }
        //
        // 摘要:
        //     光标暂停图标
        public int Pic_Next { get; set; }
        //
        // 摘要:
        //     水平间距
        public int Font_Hor { get; set; }
        //
        // 摘要:
        //     垂直间距
        public int Font_Ver { get; set; }
        //
        // 摘要:
        //     字体ID
        public int Font_ID { get; set; }
        //
        // 摘要:
        //     显示字符长度
        public int Len_Text { get; set; }
        //
        // 摘要:
        //     显示模式
        public int Scan_Mode { get; set; }
        //
        // 摘要:
        //     显示模式
        public int Display_Mode { get; set; }
        //
        // 摘要:
        //     返回模式
        public int Return_Mode { get; set; }
        //
        // 摘要:
        //     第二界面变量显示起始位置 X 值
        public double Scan1_Area_XS { get; set; }
        //
        // 摘要:
        //     第二界面变量显示起始位置 Y 值
        public double Scan1_Area_YS { get; set; }
        //
        // 摘要:
        //     第一界面变量显示起始位置 X 值
        public double Scan0_Area_XS { get; set; }
        //
        // 摘要:
        //     第一界面变量显示结束位置 X 值
        public double Scan0_Area_XE { get; set; }
        //
        // 摘要:
        //     第一界面变量显示起始位置 Y 值
        public double Scan0_Area_YS { get; set; }
        //
        // 摘要:
        //     第一界面变量显示结束位置 Y 值
        public double Scan0_Area_YE { get; set; }
        //
        // 摘要:
        //     初始值
        public String SV { get; set; }
        //
        // 摘要:
        //     键盘源
        public int KB_Source { get; set; }
        //
        // 摘要:
        //     内存大小
        public int PIC_KB { get; set; }
        //
        // 摘要:
        //     键盘区域起始坐标点 X 值
        public double Area_KB_XS { get; set; }
        //
        // 摘要:
        //     键盘区域起始坐标点 Y 值
        public double Area_KB_YS { get; set; }
        //
        // 摘要:
        //     键盘区域结束坐标点 X 值
        public double Area_KB_XE { get; set; }
        //
        // 摘要:
        //     键盘区域结束坐标点 Y 值
        public double Area_KB_YE { get; set; }
        //
        // 摘要:
        //     键盘显示坐标点 X 值
        public double KB_DisplayX { get; set; }
        //
        // 摘要:
        //     键盘显示坐标点 Y 值
        public double KB_DisplayY { get; set; }
        //
        // 摘要:
        //     变量过滤值
        public int Filter_Set { get; set; }
        //
        // 摘要:
        //     限制范围
        public int Limits_En { get; set; }
        //
        // 摘要:
        //     录入值范围下限
        public int V_Min { get; set; }
        //
        // 摘要:
        //     录入值范围上限
        public int V_Max { get; set; }
        //
        // 摘要:
        //     录入完成返回设置
        public int Return_Set { get; set; }
        //
        // 摘要:
        //     返回目标变量
        public int Return_VP { get; set; }
        //
        // 摘要:
        //     返回数据值
        public int Return_Data { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the keyboard entry settings. Both references start as
    /// null.
    /// </summary>
    public class DKeyboardEntryWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Entry-specific settings. This is null until assigned.
        /// </summary>
        public DKeyboardEntryWidgetAttrExtends Extends { get; set; }
    }
}
