using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Extended settings of the slider widget. The icon fields hold strings, so an empty or null
    /// string leaves that icon unset.
    /// </summary>
    public class DSliderWidgetAttrExtends
    {
        //数据结构区 字符*(数据长度)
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

        //滑块:1代表横向  2代表竖向 @object(访问管理/地址变量/变量选择（变量编辑）|U-滑块) @editor(variable, uint16) @pos(8..11-8) 变量地址
        public ushort X_Adj { get; set; }
        //区域1 @function(/Comm/Attribute/SliderWidget.cs/DSliderWidgetAttribute_LinkAddress 1184)
        public int VP_Mode { get; set; }
        //显示模式 @Object(SLIDER控件/HSlider控件/数值显示模式（布尔值）|数值显示模式（布尔值）) @editor(boolean, uint16) @pos(12..21-12) 开关 1  0x01:开启数值显示  2  0x00:不数值显示
        public ushort Display_Mode { get; set; }
        //17-20 数值下限
        public ushort Value_DIS { get; set; }
        //21--280 @editor(icon, string) 滑槽图标
        public string Groove_Icon { get; set; }
        //281--284 游标起始值
        public int V_Begin { get; set; }
        //285--288 游标结束值
        public int V_End { get; set; }
        //289--348 游标图标
        public string Handle_Icon { get; set; }
        //349--353 @object(访问管理/控件模式/控件交互模式|控件交互模式) @editor(combobox, uint16) @pos(21-352..353) 使能操作
        public int Slide_Mode { get; set; }
        //349--353 游标图标宽
        public double Icon_Width { get; set; }
        //349--353 游标图标高
        public double Icon_Height { get; set; }

        //滤波设置 @editor(uint16, uint16) @pos(64..67-64) 滤波设置
        public int Filter_Set { get; set; }
        //图标-滑槽混合模式 @editor(uint16, uint16) @pos(68..71-68) 层叠使能
        public int Layer_Mode { get; set; }
        //图片灰度值 @editor(uint16, uint16) @pos(72..75-72) 滑块2图片灰度值 
        public ushort ICON_Gamma { get; set; }
        //灰度更新
        public ushort PIC_Gamma { get; set; }
        //图标ID @object(访问管理/滑块访问权限/滑块发送图标ID|滑块发送数据ID) @editor(ICONS, uint16) @pos(88..91-88) 地址访问权限1
        public int Icon_Value { get; set; }
        // 抬起数值自动归零 @editor(combobox, uint16) @pos(128..131-128) 滑块发送数据ID
        public ushort Keying_KV { get; set; }
        /// <summary>
        ///  语音文件ID 220--222
        /// </summary>
        public ushort Voice_ID { get; set; }
        /// <summary>
        /// 开关 0x01:打开语音播放 224
        /// </summary>
        public ushort Use_Voice_ID { get; set; }
        /// <summary>
        /// 开关 0x01:打开类型0按键通用值 225
        /// </summary>
        public ushort Use_Keying_KV { get; set; }
        /// <summary>
        ///  抬起数值自动归 226--227
        /// </summary>
        public int Auto_Up { get; set; }
    }

    /// <summary>
    /// Slider widget settings, with Base and Extends serialized as nested JSON objects.
    /// </summary>
    public class DSliderWidgetAttr
    {
        // 基本属性
        public DWidgetAttrBase Base { get; set; }
        // 拓展属性
        public DSliderWidgetAttrExtends Extends { get; set; }
    }
}
