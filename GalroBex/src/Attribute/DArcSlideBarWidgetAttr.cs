using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to the arc slide bar widget. Unlike the other widgets, Filter_Set here is
    /// an int, and pointer and dial positions are doubles.
    /// </summary>
    public class DArcSlideBarWidgetAttrExtends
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
        /// 修改类型
        /// </summary>
        public int VP_Mode { get; set; }
        /// <summary>
        /// 显示模式
        /// </summary>
        public ushort Display_Mode { get; set; }
        /// <summary>
        /// 报警显示
        /// </summary>
        public ushort AL_DIS { get; set; }
        /// <summary>
        /// 底部表盘
        /// </summary>
        public string Icon_Dial { get; set; }
        /// <summary>
        /// 开始
        /// </summary>
        public int V_Begain { get; set; }
        /// <summary>
        /// 终止
        /// </summary>
        public int V_End { get; set; }
        /// <summary>
        /// 指针
        /// </summary>
        public string P_Icon { get; set; }
        /// <summary>
        /// 报警区开始
        /// </summary>
        public int AL_Begain { get; set; }
        /// <summary>
        /// 报警区结束
        /// </summary>
        public int AL_End { get; set; }
        /// <summary>
        /// 指针X
        /// </summary>
        public Double PIcon_XC { get; set; }
        /// <summary>
        /// 指针Y
        /// </summary>
        public Double PIcon_YC { get; set; }
        /// <summary>
        /// 指针W
        /// </summary>
        public Double Icon_Width { get; set; }
        /// <summary>
        /// 指针H
        /// </summary>
        public Double Icon_Height { get; set; }
        /// <summary>
        /// 饱和度亮度色调设置
        /// </summary>
        public int Filter_Set { get; set; }
        /// <summary>
        /// 指针值
        /// </summary>
        public int PIcon_V { get; set; }
        /// <summary>
        /// 生成变量放置地址
        /// </summary>
        public ushort Voice_ID { get; set; }
        /// <summary>
        /// 生成变量
        /// </summary>
        public ushort Use_Voice_ID { get; set; }
        /// <summary>
        /// 生成变量放置地址 
        /// </summary>
        public ushort Keying_KV { get; set; }
        /// <summary>
        /// 生成变量放置地址
        /// </summary>
        public ushort Use_Keying_KV { get; set; }
        /// <summary>
        /// 指针自动移动
        /// </summary>
        public int Auto_Up { get; set; }
        /// <summary>
        /// 表盘图标X
        /// </summary>
        public Double Icon_DialXC { get; set; }
        /// <summary>
        /// 表盘图标Y
        /// </summary>
        public Double Icon_DialYC { get; set; }
        /// <summary>
        /// 内半径
        /// </summary>
        public int R0 { get; set; }
        /// <summary>
        /// 外半径
        /// </summary>
        public int R1 { get; set; }
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the arc slide bar Extends
    /// settings.
    /// </summary>
    public class DArcSlideBarWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DArcSlideBarWidgetAttrExtends Extends { get; set; }
    }
}
