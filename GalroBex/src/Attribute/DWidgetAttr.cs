/*
 * Declares the geometry and identity record that each widget attribute class holds as Base, and
 * the kinds of keyboard area.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Attribute
{
    public class DWidgetAttrBase
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double W { get; set; }

        public double H { get; set; }

        public string Type { get; set; }
        public string Name { get; set; }

        public int Lock { get; set; }

        public uint ID { get; set; }
    }

    //键盘区域结构类型
    public enum DKeyboardAreaType
    {
        KB_Area = 1,//键盘区域<--
        /// <summary>
        /// Members after KB_Area = 1 count up implicitly, so KB_ActiveArea is 2 through
        /// KB_KeyIconArea at 5.
        /// </summary>
        KB_ActiveArea,//键盘激活区
        KB_ScanArea,//键盘轮询区
        KB_KeyArea,//按键控件<--
        KB_KeyIconArea,//按键指示图标
    }
}
