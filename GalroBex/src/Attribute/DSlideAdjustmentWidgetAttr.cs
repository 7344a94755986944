/*
 * Pairs the shared base record (position, size, type, ID) with a slide-adjustment widget's
 * extended settings. Both are plain auto-properties with no defaults or checks, so Base and
 * Extends stay null until assigned.
 */
using System;
using Newtonsoft.Json;

namespace GalroBex.Attribute;
public class DSlideAdjustmentWidgetAttrExtends
{
    //按键通用值 216--219
    public ushort Keying_KV {  get; set; }
    //语音文件ID 220--222
    public ushort Voice_ID {  get; set; }
    //开关 0x01:打开语音播放 224
    public ushort Use_Voice_ID {  get; set; }
    //开关 0x01:打开类型0按键通用值 225
    public ushort Use_Keying_KV {  get; set; }
    //抬起数值自动归 226--227
    public ushort Auto_Up {  get; set; }
    // 滑块模式 232--235
    public int Slide_Mode {  get; set; }
    // 调节灵敏度 228--231
    public int Sensitivity {  get; set; }
    //滑块数据结构
    // 赋值区 字符*(数据长度)
    public string ND {  get; set; } 
    //读取地址1的数据长度 0x01:2个字节  0x02:4个字节   0x03:8个字节 --3
    public ushort VP_Located {  get; set; } 
    public ushort Device_ID {  get; set; } 
    /// <summary>
    /// Holds the byte-width code for the value at VP; the sibling attribute classes document 0x01
    /// as 2 bytes, 0x02 as 4 and 0x03 as 8.
    /// </summary>
    public ushort VP_Data_Type {  get; set; } 
    public ushort VP {  get; set; } 
    public ushort VP_Dp {  get; set; } 
    public long Bound_ID {  get; set; } 
}
public class DSlideAdjustmentWidgetAttr
{
    // 基本属性
    public DWidgetAttrBase Base { get; set; }
    // 拓展属性
    public DSlideAdjustmentWidgetAttrExtends Extends { get; set; }
}
