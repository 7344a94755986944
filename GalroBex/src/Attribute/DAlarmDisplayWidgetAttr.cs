using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to the alarm display widget. Property names must match the JSON keys used
    /// by the deserializer, and the summaries are read by WidgetDescriptionGenerator.
    /// </summary>
    public class DAlarmDisplayWidgetAttrExtends
    {
        /// <summary>
        /// 序号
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
        /// 数据库ID
        /// </summary>
        public ushort Database_ID { get; set; }
        /// <summary>
        /// 开启报警提示音1
        /// </summary>
        public ushort Set_ALN_Mode { get; set; }
        /// <summary>
        /// 报警模式
        /// </summary>
        public string ALN_Mode { get; set; }
        /// <summary>
        /// 行数
        /// </summary>
        public ushort Line { get; set; }
        /// <summary>
        /// 列数
        /// </summary>
        public ushort Order { get; set; }
        /// <summary>
        /// 显示方式
        /// </summary>
        public ushort Display_Format { get; set; }
        /// <summary>
        /// 内容文本长度
        /// </summary>
        public ushort Len_Text { get; set; }
        /// <summary>
        /// 标题文本长度
        /// </summary>
        public ushort Len_Title { get; set; }
        /// <summary>
        /// 设置标题
        /// </summary>
        public ushort Set_Title { get; set; }
        /// <summary>
        /// 标题
        /// </summary>
        public string Title { get; set; }
        /// <summary>
        /// 设置宽度比例
        /// </summary>
        public ushort Set_Width_Ratio { get; set; }
        /// <summary>
        /// 宽度比例
        /// </summary>
        public string Width_Ratio { get; set; }
        /// <summary>
        /// 页面显示
        /// </summary>
        public ushort Page_Display { get; set; }
        /// <summary>
        /// 字库
        /// </summary>
        public int Font_ID { get; set; }
        /// <summary>
        /// 顶行文本颜色
        /// </summary>
        public ushort Text_Color { get; set; }
        /// <summary>
        /// 标题文本颜色
        /// </summary>
        public ushort Title_Color { get; set; }
        /// <summary>
        /// 界面网格显示
        /// </summary>
        public ushort Grid_Display { get; set; }
        /// <summary>
        /// 网格颜色
        /// </summary>
        public ushort Grid_Color { get; set; }
        /// <summary>
        /// 滚动区域框线颜色
        /// </summary>
        public ushort Border_Color { get; set; }
        /// <summary>
        /// 设置标题背景颜色
        /// </summary>
        public ushort Title_BC { get; set; }
        /// <summary>
        /// 背景1颜色
        /// </summary>
        public ushort Background_Color { get; set; }
        /// <summary>
        /// Custom
        /// </summary>
        public ushort Set_BC2 { get; set; }
        /// <summary>
        /// 背景2颜色
        /// </summary>
        public ushort Background_Color2 { get; set; }
        /// <summary>
        /// 左右滑动
        /// </summary>
        public ushort Gesture_Swipe { get; set; }
        /// <summary>
        /// 翻页操作
        /// </summary>
        public ushort Page_Turning { get; set; }
        /// <summary>
        /// 行数控制地址
        /// </summary>
        public ushort Control_Address { get; set; }
        /// <summary>
        /// 时间显示位置
        /// </summary>
        public ushort Time_Pos { get; set; }
        /// <summary>
        /// 选中行通知
        /// </summary>
        public ushort SelRow_Notification { get; set; }
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the alarm-specific Extends
    /// settings.
    /// </summary>
    public class DAlarmDisplayWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DAlarmDisplayWidgetAttrExtends Extends { get; set; }
    }
}
