using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute;
/// <summary>
/// Extended settings of the long-page slide widget. TP_Page_ID_ICON is signed, so values above
/// 32767 do not fit.
/// </summary>
public class DSlideLongPageWidgetAttrExtends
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
    //图片展示控件 --14--15
    public short TP_Page_ID_ICON { get; set; }
    //滑动速度 0x00按当前速度滚屏 0x01按延时时间滚屏    16--17
    public ushort Speed_Slide { get; set; }
    //滑块模式
    public ushort Mode_Move { get; set; }
    //滤波设置
    public ushort Filter_Set { get; set; }
    //抬起数值自动归
    public ushort Auto_Up { get; set; }
    //语音文件id
    public ushort Voice_ID { get; set; }
    //按键通用值
    public ushort Keying_KV {  get; set; }
    //开关 0x01:打开语音播放 224
    public ushort Use_Voice_ID {  get; set; }
    //开关 0x01:打开类型0按键通用值 225
    public ushort Use_Keying_KV {  get; set; }

}

/// <summary>
/// Long-page slide widget settings, with Base and Extends serialized as nested JSON objects.
/// </summary>
public class DSlideLongPageWidgetAttr
{
    // 基本属性
    public DWidgetAttrBase Base { get; set; }
    // 拓展属性
    public DSlideLongPageWidgetAttrExtends Extends { get; set; }
}
