using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute
{
    /// <summary>
    /// Extended settings of the page-slide widget. It keeps no variable address fields, only the
    /// picture, timing and touch options.
    /// </summary>
    public class DSlidePageWidgetAttrExtends
    {
        /// <summary>
        /// 按键通用值 216--219
        /// </summary>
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
        /// <summary>
        /// 滑块模式 232--235
        /// </summary>
        public int Slide_Mode { get; set; }
        /// <summary>
        /// 自动滑动时间 297--298
        /// 自动滑动距离 299--300
        /// </summary>
        public int Time { get; set; }
        /// <summary>
        /// The summary above names two offsets. Time takes the first and Distance the second.
        /// </summary>
        public int Distance { get; set; }
        //赋值区 字符*(数据长度)
        /// <summary>
        /// *ND @character(10) 赋值区 @function(/Prim/VariableEditor.cs/O-ND 3) (绑定显示的变量)中文名称（英文名称）： @function(/Prim/VariableEditor.cs/O-ND_Name 3)，数据长度：@function(/Prim/VariableEditor.cs/O-ND_Len 3)，数据类型：@function(/Prim/VariableEditor.cs/O-ND_Type 3)，数据显示模式：@function(/Prim/VariableEditor.cs/O-ND_Mode 3)
        /// </summary>
        public string ND { get; set; }
        // *Pic_Front @number(0) 图片编号-当前 --64
        public int Pic_Front {  get; set; }
        // *Pic_Next @number(0) 图片编号-滑入 --68
        public int Pic_Next { get; set; }
        // *End_Carton_Speed @number(0,{0:卡页不可滑动,1:不卡页自由滑动}) 尾页卡页模式 --143
        public int End_Carton_Speed { get; set; }

    }

    /// <summary>
    /// Page-slide widget settings, with Base and Extends serialized as nested JSON objects.
    /// </summary>
    public class DSlidePageWidgetAttr
    {
        // 基本属性
        public DWidgetAttrBase Base { get; set; }
        // 拓展属性
        public DSlidePageWidgetAttrExtends Extends { get; set; }
    }
}
