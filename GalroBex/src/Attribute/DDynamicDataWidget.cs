using System;
using System.Collections.Generic;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Dynamic data settings. The same type covers numeric, text, date and icon display, so many
    /// fields matter only for some values of Data_Type. Two font groups exist: Font0_ID is int and
    /// Font1_ID is UInt16, and they are set separately. Icons starts as null rather than empty.
    /// V_Min and V_Max are int and can be negative, and nothing checks that V_Min does not exceed
    /// V_Max. The string fields SV, Format_Date, Str_Code and Display_Unit all start as null.
    /// </summary>
    public class DDynamicDataWidgetAttrExtends
    {
        /// <summary>
        /// 数据类型
        /// </summary>
        public UInt16 Data_Type { get; set; }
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
        //     数据转换数值
        public String SV { get; set; }
        //
        // 摘要:
        //     模式数值
        public UInt16 V_Type { get; set; }
        //
        // 摘要:
        //     字体ID0
        public int Font0_ID { get; set; }
        //
        // 摘要:
        //     字体大小0
        public UInt16 Font_Hor { get; set; }
        //
        // 摘要:
        //     字体间距0
        public UInt16 Font_Ver { get; set; }
        //
        // 摘要:
        //     整数长度
        public UInt16 NUM_I { get; set; }
        //
        // 摘要:
        //     小数长度
        public UInt16 NUM_F { get; set; }
        //
        // 摘要:
        //     字库1
        public UInt16 Font1_ID { get; set; }
        //
        // 摘要:
        //     水平间距
        public UInt16 HOR_Dis { get; set; }
        //
        // 摘要:
        //     垂直间距
        public UInt16 VER_Dis { get; set; }
        //
        // 摘要:
        //     文字颜色
        public UInt16 Colour1 { get; set; }
        //
        // 摘要:
        //     背景显示颜色
        public UInt16 Colour0 { get; set; }
        //
        // 摘要:
        //     显示字符长度
        public UInt16 Len_Text { get; set; }
        //
        // 摘要:
        //     日期格式
        public String Format_Date { get; set; }
        //
        // 摘要:
        //     转码
        public String Str_Code { get; set; }
        //
        // 摘要:
        //     ASC码/BCD
        public UInt16 En_BCD { get; set; }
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
        //     图标对齐模式
        public UInt16 ALN_Mode { get; set; }
        //
        // 摘要:
        //     图标变量显示下限
        public int V_Min { get; set; }
        //
        // 摘要:
        //     图标变量显示上限
        public int V_Max { get; set; }
        //
        // 摘要:
        //     小数点显示
        public UInt16 NUM_Digit { get; set; }
        //
        // 摘要:
        //     显示模式
        public UInt16 Display_Mode { get; set; }
        //
        // 摘要:
        //     字体大小1
        public UInt16 Font_Hor0 { get; set; }
        //
        // 摘要:
        //     字体间距1
        public UInt16 Font_Ver0 { get; set; }
        //
        // 摘要:
        //     单位
        public String Display_Unit { get; set; }
        //
        // 摘要:
        //     反向显示
        public UInt16 Display_InvZ { get; set; }
        //
        // 摘要:
        //     动态数据间距调整
        public UInt16 HOR_Dis_Adj { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the dynamic data settings. Both references start as
    /// null.
    /// </summary>
    public class DDynamicDataWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Dynamic data settings. This is null until assigned.
        /// </summary>
        public DDynamicDataWidgetAttrExtends Extends { get; set; }
    }
}
