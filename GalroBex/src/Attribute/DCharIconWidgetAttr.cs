/*
 * Pairs the shared base widget attributes with a byte key value and a byte icon font number, both
 * stored as public fields.
 */
using System;

namespace GalroBex.Attribute
{
    public class DCharIconWidgetAttrExtends
    {
        /// <summary>
        /// 键值
        /// </summary>
        public byte KV;
        /// <summary>
        /// 图标字库号
        /// </summary>
        public byte Font_Id;
    }
    public class DCharIconWidgetAttr
    {
        public DWidgetAttrBase Base { get; set; }
        public DCharIconWidgetAttrExtends Extends { get; set; }
    }
}
