using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute;
/// <summary>
/// Extended settings of the static-text widget. The SV text length is expected to agree with
/// Len_Text when both are written.
/// </summary>
public class DStaticTextWidgetAttrExtends
{
    //PDU数据结构
    //赋值区 字符*(数据长度)
    public string ND { get; set; }
    //起始画面ID	--1
    public ushort SP
    {
        // The accessors are split over lines but behave as a plain auto-property.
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

    /// <summary>
    /// 静态文本-基础数据结构C
    /// </summary>
    //文本内容  最大 assets设定值 --64
    public string SV { get; set; }
    //文本类型 select 0x00:字符集  0x01:字符相加显示	注：字符集 @editor Combobox
    public ushort Text_Type { get; set; }
    //字库0选择：  --68  1B 0x00：16*16 0x01：24*24 0x02：32*32 0x03：48*48 0x04：64*64
    public int Font0_ID { get; set; }
    //字间距 --69 1B 注：fentavio16-32，dgus48-64
    public ushort Font_Hor { get; set; }
    //行间距 --70 1B 注：fentavio16-32，dgus48-64
    public ushort Font_Ver { get; set; }
    //字库1选择  --71 1B
    public ushort Font1_ID { get; set; }
    //滚动使能 --72  2B 低：掉帧 0x00：字符滚动  0x01：页面滚动
    public ushort Scroll_EN { get; set; }
    //滚动方式 --74  2B （文本滚动方式：0x01: 从上向下  0x02:从下向上  0x03:从左向右  0x04:从右向左）
    public ushort Scroll_Mode { get; set; }
    //水平对齐 --R --76--77  2B（CFG水平对齐： 0x01左对齐，0x02右对齐，0x03居中） 注：dwin没有右对齐
    public ushort ALN0_Mode { get; set; }
    //滚动距离 --R --90--91 （每帧滚动距离）
    public ushort Rolling_Dis { get; set; }
    //垂直对齐 --R --93--94  2B（CFG垂直对齐：0x01顶部对齐，0x02底部对齐，0x03居中）
    public ushort ALN1_Mode { get; set; }
    //未激活方向滚动控制  --95--96  2B:（CFG没有激活时候的滚动方式方式：0x01: 上 0x02: 下 0x03:左 0x04: 右）
    public ushort ALN2_Mode { get; set; }
    //T—Y动画控制  --97--98 2B（CFG滚动控制：0x01：T-Y，0x02：Y-T，0x03: 关，0x04：开）
    public ushort Run_Control { get; set; }
    //编码模式 --99  2B（编码模式：0x01:ASCII[ISO8859-L] 0x02:UTF-8，0x03:UNICODE，0x04:CP936）
    public ushort Encode_Mode { get; set; }
    //水平显示偏移 --100--101  2B
    public ushort HOR_Dis { get; set; }
    //垂直显示偏移 — 102--103  2B
    public ushort VER_Dis { get; set; }
    //颜色选择 --104--105  2B 
    public ushort Color { get; set; }
    //Len_Text  兼容 fentavio doc content的长度  --106 2Byte 最大64

    public ushort Len_Text { get; set; }
    //缩放比例 --107 4Byte 第一个字节为整数部分，后3个字节为小数部分
    public ushort Sc_Ratio { get; set; }

}

/// <summary>
/// Static-text widget settings, with Base and Extends serialized as nested JSON objects.
/// </summary>
public class DStaticTextWidgetAttr
{
    // 基本属性
    public DWidgetAttrBase Base { get; set; }
    // 拓展属性
    public DStaticTextWidgetAttrExtends Extends { get; set; }
}
