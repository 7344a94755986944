using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute;
/// <summary>
/// Extended settings of the scroll-wheel widget. The numeric ranges in the comments mark byte
/// offsets in the device record, not value limits.
/// </summary>
public class DScrollWheelWidgetAttrExtends
{
    //滚轮数据结构cb-
    //赋值区 字符*(数据长度)
    public string ND { get; set; }
    //起始画面ID	--1
    public ushort SP { get; set; }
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
    //变量地址 8--11
    public int VP_Mode { get; set; }
    //字库选择 12--13
    public int Font_ID { get; set; }
    //字库0（显示范围）14--15
    public int Font0 { get; set; }
    //字库1（显示范围）16--17
    public int Font1 { get; set; }
    //字库2（显示范围）18--19
    public int Font2 { get; set; }
    //字库3（显示范围）20--21
    public int Font3 { get; set; }
    //字库4（显示范围）22--23
    public int Font4 { get; set; }
    //联动显示的控件ID 24--25
    public int Adj_ModeL { get; set; } 
    //字符串长度：整数部分长度 26--27
    public int NUM_I { get; set; }
    //字符串长度：小数部分长度 28--29
    public int NUM_F { get; set; }
    //调节步长 30--31
    public int Adj_Step { get; set; }
    //Len_Text 32--33
    public int Len_Text { get; set; }
    //字符串变量地址 34--37
    public int VP_String { get; set; }
    //数值下限 38--41
    public int V_Min { get; set; }
    //数值上限 42--45
    public int V_Max { get; set; }
    //显示位置移动    --46
    public int Dis_Move { get; set; }
    //显示模式  47--68 文字动画方向的显示模式：0x01: 从上向下  0x02:从下向上  0x03:从左向右  0x04:从右向左
    public int Display_Mode { get; set; }
    //对齐方式 69--92
    public int Align_Mode { get; set; }
    //上下滚动速度设定   93--94
    public int Speed_Set { get; set; }
    //字样高度选择  94--117
    public int Height_Select { get; set; }
    //DIM灯光亮度控制 118--119
    public int DIM_No_Select { get; set; }
    //行0字体 120--143
    public int Line_Height0 { get; set; }
    //行1字体 144--167 
    public int Line_Height1 { get; set; }
    //行2字体 168--191 
    public int Line_Height2 { get; set; }
    //行3字体 192--215 
    public int Line_Height3 { get; set; }
    //按键通用值 216--219
    public int Keying_KV { get; set; }
    //语音文件ID 221--223    backup_data-hinci
    public int Voice_ID { get; set; }
    //开关 0x01:打开语音播放 224
    public ushort Use_Voice_ID { get; set; }
    //开关 0x01:打开类型0按键通用值 225
    public ushort Use_Keying_KV { get; set; }
    //抬起数值自动归 226--227
    public int Auto_Up { get; set; }
    //调节灵敏度 228--231
    public int Sensitivity { get; set; }
    //滑块模式 232--235
    public int Slide_Mode { get; set; }

}

/// <summary>
/// Scroll-wheel widget settings, with Base and Extends serialized as nested JSON objects.
/// </summary>
public class DScrollWheelWidgetAttr
{
    // 基本属性
    public DWidgetAttrBase Base { get; set; }
    // 拓展属性
    public DScrollWheelWidgetAttrExtends Extends { get; set; }
}
