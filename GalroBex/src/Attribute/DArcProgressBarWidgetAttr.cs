using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to the arc progress bar widget. Colours are kept as strings, while flags
    /// and modes are ushort values, so JSON values must fit those types.
    /// </summary>
    public class DArcProgressBarWidgetAttrExtends
    {
        /// <summary>
        /// 编号
        /// </summary>
        public string ND { get; set; }
        /// <summary>
        /// 控件ID
        /// </summary>
        public ushort SP { get; set; }
        /// <summary>
        /// 自动分配控件ID
        /// </summary>
        public ushort Auto_SP { get; set; }
        /// <summary>
        /// VP类型
        /// </summary>
        public ushort VP_Located { get; set; }
        /// <summary>
        /// Station NO
        /// </summary>
        public ushort Device_ID { get; set; }
        /// <summary>
        /// 变量类型
        /// </summary>
        public ushort VP_Data_Type { get; set; }
        /// <summary>
        /// 变量地址
        /// </summary>
        public ushort VP { get; set; }
        /// <summary>
        /// 小数点位置
        /// </summary>
        public ushort VP_Dp { get; set; }
        /// <summary>
        /// 绑定ID
        /// </summary>
        public long Bound_ID { get; set; }
        /// <summary>
        /// 最大值
        /// </summary>
        public ushort V_Max { get; set; }
        /// <summary>
        /// 内半径
        /// </summary>
        public ushort Inner_Radius { get; set; }
        /// <summary>
        /// 外半径
        /// </summary>
        public ushort Outer_Radius { get; set; }
        /// <summary>
        /// 框线厚度
        /// </summary>
        public ushort Border_Thickness { get; set; }
        /// <summary>
        /// 方向
        /// </summary>
        public ushort Direction { get; set; }
        /// <summary>
        /// 起始角度
        /// </summary>
        public ushort Start_Angle { get; set; }
        /// <summary>
        /// 终止角度
        /// </summary>
        public ushort End_Angle { get; set; }
        /// <summary>
        /// 显示百分比
        /// </summary>
        public ushort Is_Percentage_Enabled { get; set; }
        /// <summary>
        /// 字体
        /// </summary>
        public string Font_Family { get; set; }
        /// <summary>
        /// 字号
        /// </summary>
        public ushort Font_Size { get; set; }
        /// <summary>
        /// 加粗
        /// </summary>
        public ushort Is_Bold { get; set; }
        /// <summary>
        /// 斜体
        /// </summary>
        public ushort Is_Italic { get; set; }
        /// <summary>
        /// 删除线
        /// </summary>
        public ushort Is_Strikethrough { get; set; }
        /// <summary>
        /// 下划线
        /// </summary>
        public ushort Is_Underline { get; set; }
        /// <summary>
        /// 小数点位数
        /// </summary>
        public ushort Decimal_Places { get; set; }
        /// <summary>
        /// 进度条样式
        /// </summary>
        public ushort Bar_Style { get; set; }
        /// <summary>
        /// 细线样式
        /// </summary>
        public ushort Solid_Line_Style { get; set; }
        /// <summary>
        /// 分割线间距
        /// </summary>
        public ushort Line_Interval { get; set; }
        /// <summary>
        /// 分割线单位宽度
        /// </summary>
        public ushort Line_Uint_Width { get; set; }
        /// <summary>
        /// 背景颜色方式
        /// </summary>
        public ushort Background_Color_Mode { get; set; }
        /// <summary>
        /// 底部区域背景颜色
        /// </summary>
        public string Background_Color { get; set; }
        /// <summary>
        /// 起始背景色
        /// </summary>
        public string Background_Start_Color { get; set; }
        /// <summary>
        /// 终止背景色
        /// </summary>
        public string Background_End_Color { get; set; }
        /// <summary>
        /// 前景颜色方式
        /// </summary>
        public ushort Foreground_Color_Mode { get; set; }
        /// <summary>
        /// 进度条区域背景颜色
        /// </summary>
        public string Foreground_Color { get; set; }
        /// <summary>
        /// 起始前景色
        /// </summary>
        public string Foreground_Start_Color { get; set; }
        /// <summary>
        /// 终止前景色
        /// </summary>
        public string Foreground_End_Color { get; set; }
        /// <summary>
        /// 框线颜色方式
        /// </summary>
        public ushort Border_Color_Mode { get; set; }
        /// <summary>
        /// 框线颜色
        /// </summary>
        public string Border_Color { get; set; }
        /// <summary>
        /// 起始框线色
        /// </summary>
        public string Border_Start_Color { get; set; }
        /// <summary>
        /// 终止框线色
        /// </summary>
        public string Border_End_Color { get; set; }
        /// <summary>
        /// 百分比颜色方式
        /// </summary>
        public ushort Percent_Font_Color_Mode { get; set; }
        /// <summary>
        /// 百分比显示颜色
        /// </summary>
        public string Percent_Font_Color { get; set; }
        /// <summary>
        /// 起始百分比颜色
        /// </summary>
        public string Percent_Font_Start_Color { get; set; }
        /// <summary>
        /// 终止百分比颜色
        /// </summary>
        public string Percent_Font_End_Color { get; set; }
        /// <summary>
        /// 图标显示透明度
        /// </summary>
        public ushort Color_Transparency { get; set; }
        /// <summary>
        /// 饱和度亮度色调设置
        /// </summary>
        public ushort Filter_Set { get; set; }
        /// <summary>
        /// 图层显示方式
        /// </summary>
        public ushort Layer_Mode { get; set; }
        /// <summary>
        /// 图标亮度
        /// </summary>
        public ushort ICON_Gamma { get; set; }
        /// <summary>
        /// 图片亮度
        /// </summary>
        public ushort PIC_Gamma { get; set; }
        /// <summary>
        /// 图标值
        /// </summary>
        public ushort Icon_Value { get; set; }
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the arc progress bar
    /// Extends settings.
    /// </summary>
    public class DArcProgressBarWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DArcProgressBarWidgetAttrExtends Extends { get; set; }
    }
}
