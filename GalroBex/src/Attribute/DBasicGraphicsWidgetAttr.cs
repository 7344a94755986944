using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to basic graphics widgets. Format1 to Format4 hold the dashed-line pattern
    /// used when dashed lines are enabled.
    /// </summary>
    public class DBasicGraphicsWidgetAttrExtends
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
        /// 虚线开启
        /// </summary>
        public ushort Dashed_Line_En { get; set; }
        /// <summary>
        /// 虚线格式1
        /// </summary>
        public ushort Format1 { get; set; }
        /// <summary>
        /// 虚线格式2
        /// </summary>
        public ushort Format2 { get; set; }
        /// <summary>
        /// 虚线格式3
        /// </summary>
        public ushort Format3 { get; set; }
        /// <summary>
        /// 虚线格式4
        /// </summary>
        public ushort Format4 { get; set; }
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the basic graphics Extends
    /// settings.
    /// </summary>
    public class DBasicGraphicsWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DBasicGraphicsWidgetAttrExtends Extends { get; set; }
    }
}
