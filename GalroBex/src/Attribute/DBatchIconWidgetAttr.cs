using System;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Settings specific to the batch icon widget. Property names must match the JSON keys.
    /// </summary>
    public class DBatchIconWidgetAttrExtends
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
        /// 变量地址1
        /// </summary>
        public ushort VP1 { get; set; }
        /// <summary>
        /// 变量地址2
        /// </summary>
        public ushort VP2 { get; set; }
        /// <summary>
        /// 控制数据个数
        /// </summary>
        public ushort Data_Num { get; set; }
        /// <summary>
        /// 图标源
        /// </summary>
        public ushort Icon_Source { get; set; }
        /// <summary>
        /// 图标路径
        /// </summary>
        public string Icon_Path { get; set; }
    }
    /// <summary>
    /// Deserialization wrapper that pairs the common Base settings with the batch icon Extends
    /// settings.
    /// </summary>
    public class DBatchIconWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DBatchIconWidgetAttrExtends Extends { get; set; }
    }
}
