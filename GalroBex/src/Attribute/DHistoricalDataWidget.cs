using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Historical data table settings. Several options come in pairs: a UInt16 Set_ switch beside
    /// the value it enables. Examples are Set_Title with Title, Set_Width_Ratio with Width_Ratio,
    /// Set_Data_Type with Data_Type, Set_BC2 with Background_Color2, and Set_ALN_Mode with
    /// ALN_Mode. The value can be filled in even while its switch is zero. ALN_Mode, Width_Ratio
    /// and Data_Type are strings here, unlike the UInt16 fields of the same names in other widgets,
    /// so their contents are not interchangeable. Every string starts as null. Line and Column can
    /// be zero.
    /// </summary>
    public class DHistoricalDataWidgetAttrExtends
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
        //     历史数据库ID
        public UInt16 Database_ID { get; set; }
        //
        // 摘要:
        //     设置行间距对其等
        public UInt16 Set_ALN_Mode { get; set; }
        //
        // 摘要:
        //     行间距对齐方式
        public String ALN_Mode { get; set; }
        //
        // 摘要:
        //     显示行数
        public UInt16 Line { get; set; }
        //
        // 摘要:
        //     显示列数
        public UInt16 Column { get; set; }
        //
        // 摘要:
        //     显示顺序
        public UInt16 Order { get; set; }
        //
        // 摘要:
        //     动态数据或数据记录显示格式
        public UInt16 Display_Format { get; set; }
        //
        // 摘要:
        //     显示字符长度
        public UInt16 Len_Text { get; set; }
        //
        // 摘要:
        //     标题显示长度
        public UInt16 Len_Title { get; set; }
        //
        // 摘要:
        //     启用标题
        public UInt16 Set_Title { get; set; }
        //
        // 摘要:
        //     标题
        public String Title { get; set; }
        //
        // 摘要:
        //     启用调整宽度
        public UInt16 Set_Width_Ratio { get; set; }
        //
        // 摘要:
        //     宽度比例
        public String Width_Ratio { get; set; }
        //
        // 摘要:
        //     页面显示范围
        public UInt16 Page_Display { get; set; }
        //
        // 摘要:
        //     数据记录单元数据类型
        public String Data_Type { get; set; }
        //
        // 摘要:
        //     启用数据类型
        public UInt16 Set_Data_Type { get; set; }
        //
        // 摘要:
        //     字体ID
        public int Font_ID { get; set; }
        //
        // 摘要:
        //     文字颜色
        public UInt16 Text_Color { get; set; }
        //
        // 摘要:
        //     标题文字颜色
        public UInt16 Title_Color { get; set; }
        //
        // 摘要:
        //     栅格显示模式
        public UInt16 Grid_Display { get; set; }
        //
        // 摘要:
        //     栅格颜色
        public UInt16 Grid_Color { get; set; }
        //
        // 摘要:
        //     边框颜色
        public UInt16 Border_Color { get; set; }
        //
        // 摘要:
        //     背景颜色1
        public UInt16 Title_BC { get; set; }
        //
        // 摘要:
        //     文本面板背景1
        public UInt16 Background_Color { get; set; }
        //
        // 摘要:
        //     交替显示背景颜色
        public UInt16 Set_BC2 { get; set; }
        //
        // 摘要:
        //     文本面板背景2
        public UInt16 Background_Color2 { get; set; }
        //
        // 摘要:
        //     触控手势滑动
        public UInt16 Gesture_Swipe { get; set; }
        //
        // 摘要:
        //     手势翻页功能
        public UInt16 Page_Turning { get; set; }
        //
        // 摘要:
        //     控制数据地址
        public UInt16 Control_Address { get; set; }
        //
        // 摘要:
        //     Date the time is displayed above or below
        public UInt16 Time_Pos { get; set; }
        //
        // 摘要:
        //     Select line notification
        public UInt16 SelRow_Notification { get; set; }
        //
        // 摘要:
        //     字体大小
        public int Font_Hor { get; set; }
        //
        // 摘要:
        //     字体间距
        public int Font_Ver { get; set; }
        //
        // 摘要:
        //     转码格式
        public String Encode_Mode { get; set; }
    }
    /// <summary>
    /// Pairs the shared base settings with the historical data settings. Both references start as
    /// null.
    /// </summary>
    public class DHistoricalDataWidgetAttr
    {
        /// <summary>
        /// Shared base settings. This is null until assigned.
        /// </summary>
        public DWidgetAttrBase Base { get; set; }
        /// <summary>
        /// Table-specific settings. This is null until assigned.
        /// </summary>
        public DHistoricalDataWidgetAttrExtends Extends { get; set; }
    }
}
