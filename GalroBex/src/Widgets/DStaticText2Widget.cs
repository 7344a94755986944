/*
 * Shows a text chosen by a state value read from the widget's VP address and, when multilingual,
 * by a language value read from the fixed address 0x7FFC. Initial deserializes the JSON into Attr,
 * which every other method reads. In the editor, OnRender draws a preview from the live address
 * values and repaints when OnAddressValueChanged sees a matching write. At build time a
 * single-state, non-multilingual widget is baked into the page background by DrawBackground and
 * Generate emits nothing. Otherwise Generate renders one JPEG frame per state and language, stores
 * them in an icon file, and describes them with an icon display variable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Widgets
{
    /// <summary>
    /// 动态文本控件2 - 支持状态切换和多语言
    /// 支持状态切换、多语言切换，使用多图标模式实现
    /// </summary>
    public class DStaticText2Widget : DWidget
    {

        public static readonly string s_widname = "StaticText2";
        /// <summary>
        /// Built by GenerateByIconMode just before GenerateTextFrames runs, which indexes element 0
        /// and also hands it to GetTextProperty as the fallback; it is null until then.
        /// </summary>
        private List<DWidgetTextInfo> widgetInfos;
        /// <summary>
        /// Set from the build tools' language count during GenerateByIconMode and passed to the
        /// multi-language icon cache with the frames.
        /// </summary>
        private int totalLanguages;
        /// <summary>
        /// Null until Initial succeeds; the other methods dereference it without checks, so Create
        /// returns a widget only after Initial has returned 0.
        /// </summary>
        private DStaticText2WidgetAttr Attr;
        /// <summary>
        /// The editor preview uses this default-built config, not the build tools' config that
        /// GenerateTextFrames reads.
        /// </summary>
        private MultiLanguageConfig multiLangConfig = new MultiLanguageConfig();

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type">控件类型</param>
        /// <param name="jsonObj">JSON对象</param>
        public DStaticText2Widget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// 创建控件实例
        /// </summary>
        /// <param name="type">控件类型</param>
        /// <param name="jsonObject">JSON对象</param>
        /// <returns>控件实例，失败返回null</returns>
        public static DWidget Create(string type, JObject jsonObject)
        {
            // Callers get either a widget whose Attr is populated or null, never a
            // half-initialised instance.
            DStaticText2Widget widget = new DStaticText2Widget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        /// <summary>
        /// Any exception is turned into -1, including malformed JSON and a null result from
        /// DeserializeObject, which fails on Attr.Base. The base Initial overload's return value is
        /// not checked.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DStaticText2WidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, string.Empty);

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }



        /// <summary>
        /// 获取当前文本内容
        /// </summary>
        /// <returns>当前文本</returns>
        private string GetCurrentText()
        {
            // Prefers the state whose Value is 1, then the first state if that one is missing or
            // its Text is null. For example, with states valued 2 and 3 it returns the text of
            // state 2.
            if (Attr.Extends.TextStates != null && Attr.Extends.TextStates.Count > 0)
            {
                // 获取显示值为1的状态对应的文本
                var state1 = Attr.Extends.TextStates.FirstOrDefault(s => s.Value == 1);
                return (state1?.Text ?? Attr.Extends.TextStates.FirstOrDefault()?.Text);
            }

            // Without states, it reads the raw Extends.Text from the JSON, matched
            // case-insensitively, so "text" and "TEXT" also work. If the key is absent it returns
            // an empty string.
            var extendsObj = JsonObject["Extends"] as JObject;
            var textProperty = extendsObj?.Properties().FirstOrDefault(p => p.Name.Equals("Text", StringComparison.OrdinalIgnoreCase));
            return textProperty?.Value?.ToString() ?? string.Empty;
        }

        protected override void OnRender(DrawingContext dc)
        {
            string currentText = GetCurrentDisplayText();
            // An empty text returns before DrawDefaultMask, so no mask is drawn either.
            if (string.IsNullOrEmpty(currentText)) return;

            // 重新获取文本边界框以进行对齐计算
            int totalWidth, totalHeight;
            GetSystemTextSize(currentText, Attr.Extends.Font_ID, Attr.Extends.Font_Hor,
                              Attr.Extends.Italic,Attr.Extends.Bold,Attr.Extends.Underline, out totalWidth, out totalHeight);

            // 根据水平和垂直对齐方式调整位置
            double x = 0;
            double y = 0;

            // 水平对齐：0-左对齐, 1-右对齐, 2-居中
            if (Attr.Extends.H_Align == 1) // 右对齐
            {
                x = Geometry.Width - totalWidth;
            }
            else if (Attr.Extends.H_Align == 2) // 居中
            {
                x = (Geometry.Width - totalWidth) / 2;
            }

            // 垂直对齐：0-上对齐, 1-下对齐, 2-居中
            if (Attr.Extends.V_Align == 1) // 下对齐
            {
                y = Geometry.Height - totalHeight;
            }
            else if (Attr.Extends.V_Align == 2) // 居中
            {
                y = (Geometry.Height - totalHeight) / 2;
            }

            // 颜色转换
            int colorVal = Utility.Rgb565To888(Attr.Extends.Color & 0x00FFFFFF);

            // 绘制文本
            DrawSystemText(dc, new System.Windows.Point(x, y), colorVal, currentText, Attr.Extends.Font_ID, Attr.Extends.Font_Hor, Attr.Extends.Italic,Attr.Extends.Bold,Attr.Extends.Underline);

            // The mask is drawn after the text so it lies on top of it.
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// 获取当前状态对应的显示文本
        /// </summary>
        /// <returns>显示文本</returns>
        private string GetCurrentDisplayText()
        {
            // The stored value is shifted up by one, so a raw 0 selects the state whose Value is
            // 1, and a raw 2 selects Value 3. The language value is shifted down by one, so 0
            // becomes -1, the first index GenerateTextFrames renders.
            int currentStateValue = GetCurrentStateValue() + 1;
            int currentLanguageIndex = GetCurrentLanguageIndex() - 1;
            
            List<DTextStateInfo> textStates = Attr.Extends.TextStates;
            if (textStates == null || textStates.Count == 0)
            {
                return string.Empty;
            }

            // States are matched by Value, not list position, so a value with no state shows
            // nothing.
            var currentState = textStates.FirstOrDefault(s => s.Value == currentStateValue);
            if (currentState == null)
            {
                return string.Empty;
            }

            // 检查是否多语言控件
            if (Attr.Extends.IsMultilingual == 1)
            {
                // 多语言控件：使用多语言配置获取文本
                if (multiLangConfig == null)
                {
                    return string.Empty;
                }

                // 创建临时的DWidgetTextInfo对象用于获取文本属性
                var tempWidgetInfo = new DWidgetTextInfo
                {
                    States = textStates,
                    Font_ID = Attr.Extends.Font_ID,
                    Font_Hor = Attr.Extends.Font_Hor,
                    Color = Attr.Extends.Color,
                    Line_Num = Attr.Extends.Line_Num
                };

                var textProperty = multiLangConfig.GetTextProperty(Attr.Extends.Line_Num, currentState.Value, currentLanguageIndex, () => tempWidgetInfo);
                return textProperty?.Text ?? string.Empty;
            }
            else
            {
                // 非多语言控件：直接使用状态对应的文本
                return currentState.Text ?? string.Empty;
            }
        }

        /// <summary>
        /// The text is painted into the background only when the widget is neither multilingual nor
        /// multi-state, which is exactly the case where Generate emits no display variable. Every
        /// path returns 0.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            // 只在普通文本模式下绘制背景
            if (Attr.Extends.IsMultilingual == 0 && Attr.Extends.V_Max <= 1)
            {
                // 获取当前应该显示的文本
                string currentText = GetCurrentDisplayText();
                if (string.IsNullOrEmpty(currentText)) return 0;

                // 重新获取文本边界框以进行对齐计算
                int totalWidth, totalHeight;
                GetSystemTextSize(currentText, Attr.Extends.Font_ID, Attr.Extends.Font_Hor,
                                  Attr.Extends.Italic,Attr.Extends.Bold,Attr.Extends.Underline, out totalWidth, out totalHeight);

                // 根据水平和垂直对齐方式调整位置
                double x = 0;
                double y = 0;

                // 水平对齐：0-左对齐, 1-右对齐, 2-居中
                if (Attr.Extends.H_Align == 1) // 右对齐
                {
                    x = Geometry.Width - totalWidth;
                }
                else if (Attr.Extends.H_Align == 2) // 居中
                {
                    x = (Geometry.Width - totalWidth) / 2;
                }

                // 垂直对齐：0-上对齐, 1-下对齐, 2-居中
                if (Attr.Extends.V_Align == 1) // 下对齐
                {
                    y = Geometry.Height - totalHeight;
                }
                else if (Attr.Extends.V_Align == 2) // 居中
                {
                    y = (Geometry.Height - totalHeight) / 2;
                }

                // 颜色转换
                int colorVal = Utility.Rgb565To888(Attr.Extends.Color & 0x00FFFFFF);

                // 绘制文本
                DrawSystemText(dc, new System.Windows.Point(x, y), colorVal, currentText, Attr.Extends.Font_ID, Attr.Extends.Font_Hor,Attr.Extends.Italic, Attr.Extends.Bold, Attr.Extends.Underline);
            }
            return 0;
        }

        /// <summary>
        /// The condition matches the one in Generate, so an address slot is reserved only when a
        /// display variable is produced.
        /// </summary>
        public override int CalculateAddrLen()
        {
            // 多语言控件需要1个状态地址（语言值使用固定地址）
            // 单行控件不需要地址变化（背景在编译前绘制）
            // 多行控件需要状态切换
            if (Attr.Extends.V_Max > 1 || Attr.Extends.IsMultilingual == 1)
            {
                return 1;
            }
            return 0;
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            ushort changedAddress = (ushort)eventArgs.Address;
            
            // 检查状态地址变化
            bool stateAddressMatch = IsAddressInRange(changedAddress, Attr.Extends.VP, CalculateAddrLen());
            
            // 检查语言地址变化（固定语言切换地址0x7FFC）
            bool languageAddressMatch = Attr.Extends.IsMultilingual == 1 && 
                                       changedAddress == 0x7FFC;
            
            if (stateAddressMatch || languageAddressMatch)
            {
                InvalidateVisual();
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // The range is half-open: VP 0x1000 with length 1 matches only 0x1000. The sum is
            // computed as int, so it cannot wrap past 0xFFFF.
            return (address >= startAddress && address < startAddress + length) || 
                   (address == 0x7FFC);
        }

        /// <summary>
        /// 获取当前状态值
        /// </summary>
        /// <returns>当前状态值</returns>
        private ushort GetCurrentStateValue()
        {
            if (AddressController != null)
            {
                // Without an address controller the state reads as 0, which GetCurrentDisplayText
                // maps to the state valued 1.
                return AddressController.ReadUInt16(Attr.Extends.VP);
            }
            return 0;
        }

        /// <summary>
        /// 获取当前语言索引
        /// </summary>
        /// <returns>当前语言索引</returns>
        private int GetCurrentLanguageIndex()
        {
            if (Attr.Extends.IsMultilingual != 1)
            {
                // Non-multilingual widgets always report language 0, so the language register is
                // not read.
                return 0;
            }

            if (AddressController != null)
            {
                return AddressController.ReadUInt16(0x7FFC);
            }
            return 0;
        }

        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 多语言控件使用多图标模式（需要多语言）
            // 多行控件使用多图标模式（需要状态切换）
            if (Attr.Extends.IsMultilingual == 1 || Attr.Extends.V_Max > 1)
            {
                // Single-state, non-multilingual widgets return 0 here because DrawBackground
                // already placed their text in the page image.
                return GenerateByIconMode(pageId, buildTools);
            }
            // 单行控件不需要地址变化，直接返回成功
            return 0;
        }

        /// <summary>
        /// 多图标模式生成（用于多语言和多状态控件）
        /// </summary>
        private int GenerateByIconMode(int pageId, FileBuildTools buildTools)
        {
            // 支持状态切换：如果TextStates有多个状态，使用V_Max控制状态数量
            var availableStates = Attr.Extends.TextStates;
            // With no states, one state valued 1 is built from GetCurrentText. Since the list is
            // empty, that text comes from the raw JSON Text property.
            if (availableStates == null || availableStates.Count == 0)
            {
                // 如果没有状态，创建默认状态
                availableStates = new List<DTextStateInfo>
                {
                    new DTextStateInfo { Value = 1, Text = GetCurrentText() }
                };
            }

            // This must be assigned before GenerateTextFrames, which dereferences widgetInfos[0]
            // for every frame.
            widgetInfos = new List<DWidgetTextInfo>
            {
                new DWidgetTextInfo
                {
                    States = availableStates,
                    Font_ID = Attr.Extends.Font_ID,
                    Font_Hor = Attr.Extends.Font_Hor,
                    Color = Attr.Extends.Color,
                    Line_Num = Attr.Extends.Line_Num
                }
            };

            totalLanguages = buildTools.MultiLanguageConfig.GetLanguageCount();
            // V_Max of 0 or 1 still yields one state.
            int stateCount = Math.Max((ushort)1, Attr.Extends.V_Max);
            var textFrames = GenerateTextFrames(buildTools);
            // The file id is taken from the icon ICL builder on both paths, including the
            // multilingual one.
            int fileId = buildTools.IconICLBuilder.FileId;

            // 检查是否有多语言控件
            int frameStart = 0;
            
            // frameStart receives the index of the first added frame. Multilingual frames also
            // carry the state and language counts so the cache can lay them out.
            if (Attr.Extends.IsMultilingual == 1)
            {
                // 调用多语言ICL构建器
                buildTools.MultiLangIconCache.AddGroupFile(textFrames, stateCount, totalLanguages, out frameStart);
            }
            else
            {
                // 非多语言控件 - 直接添加帧组
                buildTools.IconICLBuilder.AddGroupFile(textFrames, out frameStart);
            }

            // 保留原有的DisplayVariable生成，确保多语言模式正常工作
            DisplayVariableInfo displayVariable = new DisplayVariableInfo();
            displayVariable.PageId = (ushort)pageId;
            // Mode 0x5A, an SP of 65535 and a description length of 11 are fixed for this widget's
            // display variable.
            displayVariable.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
            displayVariable.Type = (byte)DGUSDisplayVariableOption.Type.Icon;
            displayVariable.SP = (ushort)65535;
            displayVariable.LenDsc = (ushort)11;
            displayVariable.VP = Attr.Extends.VP;

            // The description holds X at 0, Y at 2, zero at 4, and a value at 6. That value is
            // 0xFFFF for one state, otherwise stateCount - 1. Offsets 8 and 10 hold the first and
            // last frame; for example, frameStart 20 with 3 states writes 20 and 22.
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 4, (ushort)0);
            if (stateCount <= 1)
            {
                ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 6, 0xFFFF);
            }
            else
            {
                ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 6, (ushort)(stateCount - 1));
            }
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 8, (ushort)frameStart);
            ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 10, (ushort)(frameStart + stateCount - 1));
            // Non-multilingual frames sit in the icon ICL, so their ids are recorded for the merged
            // ICL. Multilingual ids are recorded later by ResetMultiLangIconId.
            if (Attr.Extends.IsMultilingual != 1)
            {
                // These records point at offsets 8 and 10 so those frame ids can be rewritten
                // later.
                displayVariable.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, (ushort)frameStart));
                displayVariable.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, (ushort)(frameStart + stateCount - 1)));
            }
            // The file id is a single byte at offset 12, with a record so it can be replaced
            // afterwards.
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 12, (byte)fileId);
            displayVariable.FileIdRecords.Add(new FileIdRecord(FileIdType.FileId, 12, 0xFF, fileId));
            
            // Offsets 13 to 17 are fixed constants for this widget.
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 13, (byte)1);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 14, (byte)0);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 15, (byte)0);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 16, (byte)0);
            ByteArrayHelper.WriteByte(ref displayVariable.Description, 17, (byte)0); // 初始不限位
            
            // 根据是否多语言控件配置语言切换指针
            if (Attr.Extends.IsMultilingual == 1)
            {
                // Only multilingual widgets get the byte 0xA5 at 18 and the language address
                // 0x7FFC at 19–20; the other widgets leave those bytes as they were.
                ByteArrayHelper.WriteByte(ref displayVariable.Description, 18, (byte)0xA5);
                ByteArrayHelper.WriteUInt16(ref displayVariable.Description, 19, (ushort)0x7FFC);
            }

            buildTools.DisplayVariableBuilder.Add(displayVariable);

            // 初始状态为0（显示第一个状态和第一种语言）
            // 添加变量地址初始化
            buildTools.VariableInitBuilder.WriteWORD((int)Attr.Extends.VP, 0);

            return 0;
        }

        /// <summary>
        /// 生成文本帧集合（多状态+多语言）
        /// </summary>
        private List<byte[]> GenerateTextFrames(FileBuildTools buildTools)
        {
            // Frames are ordered language-major: every state for the first language, then every
            // state for the next. So 2 languages and 3 states give 6 frames.
            var frames = new List<byte[]>();
            // Each frame starts from the page background cut at the widget's rectangle, so the
            // text is composed over what lies behind it.
            var finalCrop = new CroppedBitmap(buildTools.BackgroundImage,
                                               new Int32Rect((int)Geometry.X, (int)Geometry.Y,
                                                             (int)Geometry.Width, (int)Geometry.Height));

            int stateCount = Math.Max((ushort)1, Attr.Extends.V_Max);
            int languageCount = buildTools.MultiLanguageConfig.GetLanguageCount();

            // 如果非多语言控件，只需要生成状态数量的帧
            if (Attr.Extends.IsMultilingual == 0)
            {
                // Non-multilingual widgets render only one set of state frames, whatever the
                // configured language count.
                languageCount = 1;
            }

            // 多语言循环：遍历所有语言
            for (int languageIndex = -1; languageIndex < languageCount-1; languageIndex++)
            {
                // 多状态循环：遍历所有状态
                for (int i = 0; i < stateCount; i++)
                {
                    var visual = new DrawingVisual();
                    using (var dc = visual.RenderOpen())
                    {
                        dc.DrawImage(finalCrop, new Rect(0, 0, Geometry.Width, Geometry.Height));

                        // 获取当前状态的文本（i代表当前状态索引）
                        var currentState = widgetInfos[0].States[Math.Min(i, widgetInfos[0].States.Count - 1)];
                        
                        // 获取当前语言的文本属性
                        var textProperty = buildTools.MultiLanguageConfig.GetTextProperty(
                            Attr.Extends.Line_Num,
                            currentState.Value,
                            languageIndex,
                            () => widgetInfos.FirstOrDefault());

                        int totalWidth, totalHeight;
                        GetSystemTextSize(textProperty.Text, textProperty.Font
                            ,textProperty.Size, Attr.Extends.Italic,Attr.Extends.Bold,Attr.Extends.Underline, out totalWidth, out totalHeight);

                        double x = 0;
                        double y = 0;

                        // 水平对齐
                        if (Attr.Extends.H_Align == 1) // 右对齐
                        {
                            x = Geometry.Width - totalWidth;
                        }
                        else if (Attr.Extends.H_Align == 2) // 居中
                        {
                            x = (Geometry.Width - totalWidth) / 2;
                        }

                        // 垂直对齐
                        if (Attr.Extends.V_Align == 1) // 下对齐
                        {
                            y = Geometry.Height - totalHeight;
                        }
                        else if (Attr.Extends.V_Align == 2) // 居中
                        {
                            y = (Geometry.Height - totalHeight) / 2;
                        }

                        int colorVal = Utility.Rgb565To888(textProperty.Color);
                        DrawSystemText(dc, new System.Windows.Point(x, y),
                                      colorVal, textProperty.Text,
                                      textProperty.Font, textProperty.Size,
                                      Attr.Extends.Italic, Attr.Extends.Bold, Attr.Extends.Underline);
                    }

                    // At 96 DPI the bitmap's pixel size equals the widget's width and height.
                    RenderTargetBitmap rtb = new RenderTargetBitmap((int)Geometry.Width, (int)Geometry.Height,
                                                                    96, 96, PixelFormats.Pbgra32);
                    rtb.Render(visual);

                    // JPEG quality comes from the global parameters, with 75 used when none is
                    // set.
                    int jpegQuality = GlobalParameters.GetIntParam(GlobalParamType.JpgQuality, 75);
                    var jpegData = JpegHelper.ConvertToJpeg444(rtb, jpegQuality);
                    frames.Add(jpegData);
                }
            }

            return frames;
        }

    }

}
