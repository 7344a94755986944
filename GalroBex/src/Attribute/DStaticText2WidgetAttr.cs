using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using VeldeZa.Tools;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Extended settings of the second static-text widget. Font_ID is a string here, while other
    /// widgets store the font as a number.
    /// </summary>
    public class DStaticText2WidgetAttrExtends
    {
        // 文本最大容纳字符数（Char）  --5
        public ushort V_Max {  get; set; }
        //开关 1  0x01:激活
        public ushort IsMultilingual { get; set; }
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

        public long Bound_ID {  get; set; }
        //*type @number(0,{0:DGUS字库,1:系统字体,2:中文WRbit64字库}) @object(SMARTtext控件/2.0操作/字库/Font_ID|字库) 字库
        public string Font_ID {  get; set; }
        //Font_Hor宽 @number(0,{0:16,1:24,2:32,3:48,4:64}) Font_Hor宽
        public ushort Font_Hor { get; set; }
        //# 字体颜色 @Object(SMARTtext控件/1.0页面基础操作/文本颜色/Color|文本颜色) @editor(Color, uint16) 字体颜色
        public ushort Color { get; set; }
        //# 最大显示行数 @editor(uint16, uint16) @object(访问管理/地址变量/数据绑定数量总数限制/U-Limit|数据绑定数量总数限制) 最大行数
        public ushort Line_Num {  get; set; }
        //水平对齐 1B  0x00居左，0x01居中，0x02居右（对象不可见）
        public ushort H_Align {  get; set; }
        //垂直对齐  1B 0x00居上，0x01居中，0x02居下（对象不可见）
        public ushort V_Align { get; set; }
        //文本加粗 1B 0x00:off 0x01;on
        public ushort Bold {  get; set; }
        //文本斜体 1B 0x00:off 0x01;on
        public ushort Italic {  get; set; }
        //文本下划线 1B 0x00:off 0x01:on
        public ushort Underline { get; set; }
        //文本状态表 44+(Len*2) @editor(variable, uint16) @pos(32..) 文本状态
        public List<DTextStateInfo> TextStates
        {
            // The initializer gives a new object an empty list. If the JSON holds an explicit null
            // for this key, it is overwritten with null.
            get;
            set;
        } = new List<DTextStateInfo>();
    }

    /// <summary>
    /// Second static-text widget settings, with Base and Extends serialized as nested JSON objects.
    /// </summary>
    public class DStaticText2WidgetAttr
    {
        // 基本属性
        public DWidgetAttrBase Base { get; set; }
        // 拓展属性
        public DStaticText2WidgetAttrExtends Extends { get; set; }
    }
}
