/*
 * Turns a widget's JSON description into a concrete DWidget. It reads the string at Base.Type and
 * compares it, in a fixed order, against each widget class's static s_widname. The first class
 * that matches builds the widget from the full JSON object through its own static Create. The
 * string overloads parse text first and turn any failure into null, and the display-mode overload
 * adds a DisplayMode setting on top of that. ProjectDir is shared static state: PageSnapshot reads
 * it to find a project's Pages and Out folders.
 */
using System.Windows;
using Newtonsoft.Json.Linq;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 控件工厂：控件绘制工厂，负责创建各种类型的DGUS控件
    /// </summary>
    public class DWidgetFactory
    {
        /// <summary>
        /// 项目目录（用于加载图标）
        /// </summary>
        public static string ProjectDir;

        #region 重要接口，所有控件的构造工厂

        /// <summary>
        /// 根据 JSON 配置创建 DWidget（通常只用于正常初始化页面）
        /// </summary>
        public static DWidget CreateWidget(JObject jsonObject)
        {
            // The explicit cast means a Base entry that exists but is not an object throws
            // InvalidCastException rather than returning null. Only a missing Base gives null
            // here, though through the string overloads that exception also ends as null.
            JObject objBase = (JObject)jsonObject["Base"];
            if (objBase == null) return null;
            // Type must be a plain JSON value. Its ToString gives the text compared below, so a
            // numeric Type such as 5 is compared as "5".
            JValue type = (JValue)objBase["Type"];
            if (type == null) return null;
            // The comparisons below use string.Equals, which is ordinal and case-sensitive. The
            // stored type name must therefore match s_widname exactly, letter case included.
            string typeString = type.ToString();
            // 滑块
            if (typeString.Equals(DSliderWidget.s_widname))
            {
                // Checks return at the first hit, so if two widget classes reported the same
                // s_widname, only the earlier branch could ever be reached. Each Create receives
                // the whole object rather than just Base, so it can read Extends and other
                // sections along with the type string.
                return DSliderWidget.Create(typeString, jsonObject);
            }
            //图标显示
            if (typeString.Equals(DIconDisplayWidget.s_widname))
            {
                return DIconDisplayWidget.Create(typeString, jsonObject);
            }
            //键盘区
            if (typeString.Equals(DKeyboardAreaWidget.s_widname))
            {
                return DKeyboardAreaWidget.Create(typeString, jsonObject);
            }
            //字符图标
            if (typeString.Equals(DCharIconWidget.s_widname))
            {
                return DCharIconWidget.Create(typeString, jsonObject);
            }

            //二维码
            if (typeString.Equals(DQrCodeWidget.s_widname))
            {
                return DQrCodeWidget.Create(typeString, jsonObject);
            }

            //静态文本
            if (typeString.Equals(DStaticTextWidget.s_widname))
            {
                return DStaticTextWidget.Create(typeString, jsonObject);
            }
            //动态数据
            if (typeString.Equals(DDynamicDataWidget.s_widname))
            {
                return DDynamicDataWidget.Create(typeString, jsonObject);
            }
            //进度条
            if (typeString.Equals(DProgressBarWidget.s_widname))
            {
                return DProgressBarWidget.Create(typeString, jsonObject);
            }
            //键盘输入
            if (typeString.Equals(DKeyboardEntryWidget.s_widname))
            {
                return DKeyboardEntryWidget.Create(typeString, jsonObject);
            }
            //基本图形
            if (typeString.Equals(DBasicGraphicsWidget.s_widname))
            {
                return DBasicGraphicsWidget.Create(typeString, jsonObject);
            }
            //弧形滑动条
            if (typeString.Equals(DArcSlideBarWidget.s_widname))
            {
                return DArcSlideBarWidget.Create(typeString, jsonObject);
            }
            //仪表盘
            if (typeString.Equals(DDashboardWidget.s_widname))
            {
                return DDashboardWidget.Create(typeString, jsonObject);
            }
            //时钟
            if (typeString.Equals(DDialClockWidget.s_widname))
            {
                return DDialClockWidget.Create(typeString, jsonObject);
            }
            //数字视频
            if (typeString.Equals(DDigitalVideoWidget.s_widname))
            {
                return DDigitalVideoWidget.Create(typeString, jsonObject);
            }
            //动态曲线
            if (typeString.Equals(DDynamicCurveWidget.s_widname))
            {
                return DDynamicCurveWidget.Create(typeString, jsonObject);
            }
            //功能按钮
            if (typeString.Equals(DFunctionButtonWidget.s_widname))
            {
                return DFunctionButtonWidget.Create(typeString, jsonObject);
            }
            //GTF显示
            if (typeString.Equals(DGtfDisplayWidget.s_widname))
            {
                return DGtfDisplayWidget.Create(typeString, jsonObject);
            }
            //按键返回
            if (typeString.Equals(DKeyBackWidget.s_widname))
            {
                return DKeyBackWidget.Create(typeString, jsonObject);
            }
            //区域选择
            if (typeString.Equals(DRegionSelectWidget.s_widname))
            {
                return DRegionSelectWidget.Create(typeString, jsonObject);
            }
            //滚轮选择
            if (typeString.Equals(DScrollWheelWidget.s_widname))
            {
                return DScrollWheelWidget.Create(typeString, jsonObject);
            }
            //滑动调节
            if (typeString.Equals(DSlideAdjustmentWidget.s_widname))
            {
                return DSlideAdjustmentWidget.Create(typeString, jsonObject);
            }
            //滑动翻页
            if (typeString.Equals(DSlidePageWidget.s_widname))
            {
                return DSlidePageWidget.Create(typeString, jsonObject);
            }
            //批量图标
            if (typeString.Equals(DBatchIconWidget.s_widname))
            {
                return DBatchIconWidget.Create(typeString, jsonObject);
            }
            //图标叠加
            if (typeString.Equals(DIconOverlayWidget.s_widname))
            {
                return DIconOverlayWidget.Create(typeString, jsonObject);
            }
            //滑动长屏幕
            if (typeString.Equals(DSlideLongPageWidget.s_widname))
            {
                return DSlideLongPageWidget.Create(typeString, jsonObject);
            }
            //静态文本2
            if (typeString.Equals(DStaticText2Widget.s_widname))
            {
                // Static text and static text 2 are separate widget types; exact matching means
                // each name reaches only its own class.
                return DStaticText2Widget.Create(typeString, jsonObject);
            }
            //弧形进度条
            if (typeString.Equals(DArcProgressBarWidget.s_widname))
            {
                return DArcProgressBarWidget.Create(typeString, jsonObject);
            }
            //历史数据曲线
            if (typeString.Equals(DHistoricalDataWidget.s_widname))
            {
                return DHistoricalDataWidget.Create(typeString, jsonObject);
            }
            //告警显示
            if (typeString.Equals(DAlarmDisplayWidget.s_widname))
            {
                return DAlarmDisplayWidget.Create(typeString, jsonObject);
            }
            //下拉菜单
            if (typeString.Equals(DDropdownMenuWidget.s_widname))
            {
                return DDropdownMenuWidget.Create(typeString, jsonObject);
            }
            //PLC虚拟
            if (typeString.Equals(DPLCVirtualWidget.s_widname))
            {
                return DPLCVirtualWidget.Create(typeString, jsonObject);
            }
            //摄像头
            if (typeString.Equals(DCameraWidget.s_widname))
            {
                return DCameraWidget.Create(typeString, jsonObject);
            }
            //互斥控件
            if (typeString.Equals(DMutualExclusionWidget.s_widname))
            {
                // This is the last check. A type string matching none of the branches falls
                // through to null, which page snapshotting treats as an entry to skip.
                return DMutualExclusionWidget.Create(typeString, jsonObject);
            }
            //没找到
            return null;
        }

        /// <summary>
        /// 根据配置文件创建DGUS控件
        /// </summary>
        /// <param name="config">JSON格式的配置字符串</param>
        /// <returns>创建的DGUS控件对象</returns>
        public static DWidget CreateWidget(string config)
        {
            
            // Besides malformed JSON, the catch also absorbs exceptions thrown by the JObject
            // overload, such as a non-object Base, and by any widget's Create. Callers see every
            // such failure as null instead of an exception.
            try
            {
                // 将JSON字符串解析为JObject对象
                JObject json = JObject.Parse(config);
                
                // 调用核心创建方法生成控件
                DWidget widget = CreateWidget(json);
                
                // Null here comes from the core method and means a missing or unrecognised type,
                // not a parse error. Callers receive the same null for both cases.
                return widget;
            }
            catch  
            {
                // JSON解析失败时返回null
                return null;
            }
        }

        /// <summary>
        /// 根据配置文件创建DGUS控件（带预览模式）
        /// </summary>
        /// <param name="config">JSON格式的配置字符串</param>
        /// <param name="displayMode">显示模式</param>
        public static DWidget CreateWidget(string config, DWidgetDisplayMode displayMode)
        {
            // Builds through the string overload, so the same null-on-failure rules apply.
            DWidget widget = CreateWidget(config);
            if (widget != null)
            {
                // The mode is applied only after construction, so each widget's Create runs with
                // the widget's default DisplayMode. A null widget is passed back unchanged.
                widget.DisplayMode = displayMode;
            }
            return widget;
        }

        #endregion
    }
}
