using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Extended settings of the region-select widget. The property names are the JSON keys, so
    /// renaming one stops saved documents from loading that value.
    /// </summary>
    public class DRegionSelectWidgetAttrExtends
    {
        //赋值区 字符*(数据长度)
        public string ND { get; set; }
        //起始画面ID	--1
        public ushort SP
        {
            get;
            set;
        }
        //自动寻址开关	0x01:打开   0x00:关
        public ushort Auto_SP { get; set; }
        //变量地址所属画面ID	--2
        public ushort VP_Located { get; set; }
        //显示驱动芯片ID
        public ushort Device_ID { get; set; }
        //读取地址1的数据长度 0x01:2个字节  0x02:4个字节   0x03:8个字节 --3
        public ushort VP_Data_Type { get; set; }
        //变量地址 
        public ushort VP { get; set; }
        //小数点数 8Bit整数，1--9（范围具体需要详细说明） --6   4Bytes 1--9   注：四字节/点阵/八字节
        public ushort VP_Dp { get; set; }
        //绑定数据ID  --7
        public long Bound_ID { get; set; }
        //触摸模式  0x01:抬起有效  0x02:按下有效
        public ushort Mode { get; set; }
        //检测灵敏度   数据范围:15-255
        public uint Dis_Move { get; set; }
        //开关 1  0x01:显示裁剪区域的边线  2  0x00:不显示裁剪区域的边线
        public ushort Mode_Move { get; set; }
    }

    /// <summary>
    /// Pairs the common position and size data with the region-select extras. Either part may be
    /// null if it is absent from the JSON, so readers must check both.
    /// </summary>
    public class DRegionSelectWidgetAttr
    {
        // 基本属性
        public DWidgetAttrBase Base { get; set; }
        // 拓展属性
        public DRegionSelectWidgetAttrExtends Extends { get; set; }
    }
}
