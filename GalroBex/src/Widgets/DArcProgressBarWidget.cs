/*
 * Turns a JSON widget description into an arc-shaped progress bar that can be previewed and
 * exported. Create builds the widget and runs Initial, which deserializes the attributes, applies
 * the base settings and configures an ArcProgressGenerator whose bitmap is kept in ImageData.
 * Every OnRender rebuilds that bitmap from the current attributes and the live word at VP, and
 * address change events touching VP force a redraw. Generate draws one image per progress step
 * over the page background, stores them as JPEG icons and records a display variable descriptor
 * pointing at them. Initial must succeed before rendering or generating, since the other methods
 * read Attr and Generator without checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

using GalroBex.Attribute;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using System.ComponentModel;

namespace GalroBex.Widgets
{
    public class DArcProgressBarWidget : DWidget
    {
        public static readonly string s_widname = "ArcProgressBar";

        /// <summary>
        /// 属性
        /// </summary>
        private DArcProgressBarWidgetAttr Attr;
        /// <summary>
        /// 生成器
        /// </summary>
        private ArcProgressGenerator Generator;
        /// <summary>
        /// 图片源
        /// </summary>
        private BitmapSource ImageData;
        /// <summary>
        /// 静态实例化
        /// </summary>
        /// <param name="type">组件类型</param>
        /// <param name="jsonObject">JSON对象</param>
        /// <returns>返回DWidget类型控件，是该类的子类，未来首先作为这个类处理（可能转换或判断类型）</returns>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DArcProgressBarWidget dWidget = new DArcProgressBarWidget(type, jsonObject);
            // Initial reports failure as a non-zero code, so callers of Create get null instead of
            // a half-configured widget and must check for it.
            if (dWidget.Initial() != 0)
            {
                return null;
            }
            return dWidget;
        }
        public DArcProgressBarWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            // Marks the widget as display-only in the base classification.
            Classification = DWidgetClassification.Display;
        }
        public override int Initial()
        {
            try
            {
                // A malformed JSON document, or a null result that makes the next line throw,
                // lands in the catch below and becomes -1.
                Attr = JsonConvert.DeserializeObject<DArcProgressBarWidgetAttr>(JsonObject.ToString())!;
                // Base attributes are applied before InitImage, which only reads Attr.Extends.
                this.Initial(Attr.Base, Attr.Extends.ND);//初始化基础属性
                InitImage();
                return 0;
            }
            catch (Exception)
            {

                // Any exception is reported as -1, including bad color strings parsed inside
                // InitImage.
                return -1;
            }

        }

        private void InitImage()
        {
            // The value range always starts at 0 and ends at V_Max; the same range is written into
            // the exported descriptor by Generate.
            Generator = new ArcProgressGenerator(Attr.Extends.Start_Angle, Attr.Extends.End_Angle, 0, Attr.Extends.V_Max, "Progress");
            Generator.SetRadius(Attr.Extends.Outer_Radius, Attr.Extends.Inner_Radius);
            // Leaves a margin of 10 beyond the outer radius on each side, so an outer radius of
            // 100 gives 220.
            Generator.SetImageSize((Attr.Extends.Outer_Radius + 10) * 2);
            Generator.SetBorderThickness(Attr.Extends.Border_Thickness);

            // Direction 0 means clockwise; every other value falls through to counterclockwise.
            if (Attr.Extends.Direction == 0)
            {
                Generator.SetDirection(ProgressDirection.Clockwise);
            }
            else
            {
                Generator.SetDirection(ProgressDirection.Counterclockwise);
            }

            Generator.SetOpacity(Attr.Extends.Color_Transparency);

            Generator.SetShowText(Attr.Extends.Is_Percentage_Enabled == 1);
            Generator.SetTextAppearance(Attr.Extends.Font_Family, Attr.Extends.Font_Size, null, Attr.Extends.Is_Bold == 1,
                Attr.Extends.Is_Italic == 1, Attr.Extends.Is_Strikethrough == 1, Attr.Extends.Is_Underline == 1);
            Generator.SetDecimalPlaces(Attr.Extends.Decimal_Places);

            // Bar_Style 0 draws a solid bar whose cap follows Solid_Line_Style; any other value
            // draws stripes spaced by Line_Interval and Line_Uint_Width and always uses round
            // caps.
            if (Attr.Extends.Bar_Style == 0)
            {
                Generator.SetStripeStyle(false, 0, 0);
                if (Attr.Extends.Solid_Line_Style == 0)
                {
                    Generator.SetCapStyle(ProgressCapStyle.Round);
                }
                else
                {
                    Generator.SetCapStyle(ProgressCapStyle.Butt);
                }
            }
            else
            {
                Generator.SetStripeStyle(true, Attr.Extends.Line_Interval, Attr.Extends.Line_Uint_Width);
                Generator.SetCapStyle(ProgressCapStyle.Round);
            }

            // Each color mode 0 picks a single solid color; any other value builds a two-stop
            // gradient from the start color at offset 0 to the end color at offset 1.
            if (Attr.Extends.Border_Color_Mode == 0)
            {
                Generator.SetBorderColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Border_Color)));
            }
            else
            {
                Generator.SetBorderColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Border_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Border_End_Color), 1)));
            }

            if (Attr.Extends.Background_Color_Mode == 0)
            {
                Generator.SetBackgroundColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Background_Color)));
            }
            else
            {
                Generator.SetBackgroundColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Background_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Background_End_Color), 1)));
            }

            if (Attr.Extends.Foreground_Color_Mode == 0)
            {
                Generator.SetForegroundColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Foreground_Color)));
            }
            else
            {
                Generator.SetForegroundColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Foreground_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Foreground_End_Color), 1)));
            }

            if (Attr.Extends.Percent_Font_Color_Mode == 0)
            {
                Generator.SetTextColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Percent_Font_Color)));
            }
            else
            {
                // Unlike the bar, border and background gradients, the percentage text gradient
                // runs top to bottom.
                Generator.SetTextColor(ColorConfig.CreateLinearGradient(GradientDirection.TopToBottom,
                    (ColorConvertFromString(Attr.Extends.Percent_Font_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Percent_Font_End_Color), 1)));
            }

            // Filter_Set 0 keeps the generator image as is; a non-zero value is cast to byte for
            // BackgroundFiltering, so only its low 8 bits reach the filter.
            if (Attr.Extends.Filter_Set == 0)
            {
                // The first preview shows the configured initial value, since no device value is
                // read here.
                ImageData = Generator.GetProgressImageSource(Attr.Extends.Icon_Value);
            }
            else
            {
                ImageData = BitmapUtility.BackgroundFiltering(Generator.GetProgressImageSource(Attr.Extends.Icon_Value), (byte)Attr.Extends.Filter_Set);
            }
        }

        /// <summary>
        /// Repeats the InitImage setup on the existing Generator, using setters for the angle and
        /// value range that InitImage passes to the constructor, so attribute edits made after
        /// Initial appear on the next render; Generator must already exist.
        /// </summary>
        private void ReinitImage()
        {
            Generator.SetAngle(Attr.Extends.Start_Angle, Attr.Extends.End_Angle);
            Generator.SetValue(0, Attr.Extends.V_Max);
            Generator.SetRadius(Attr.Extends.Outer_Radius, Attr.Extends.Inner_Radius);
            Generator.SetImageSize((Attr.Extends.Outer_Radius + 10) * 2);
            Generator.SetBorderThickness(Attr.Extends.Border_Thickness);

            if (Attr.Extends.Direction == 0)
            {
                Generator.SetDirection(ProgressDirection.Clockwise);
            }
            else
            {
                Generator.SetDirection(ProgressDirection.Counterclockwise);

            }

            Generator.SetOpacity(Attr.Extends.Color_Transparency);

            Generator.SetShowText(Attr.Extends.Is_Percentage_Enabled == 1);
            Generator.SetTextAppearance(Attr.Extends.Font_Family, Attr.Extends.Font_Size, null, Attr.Extends.Is_Bold == 1,
                Attr.Extends.Is_Italic == 1, Attr.Extends.Is_Strikethrough == 1, Attr.Extends.Is_Underline == 1);
            Generator.SetDecimalPlaces(Attr.Extends.Decimal_Places);

            if (Attr.Extends.Bar_Style == 0)
            {
                Generator.SetStripeStyle(false, 0, 0);
                if (Attr.Extends.Solid_Line_Style == 0)
                {
                    Generator.SetCapStyle(ProgressCapStyle.Round);
                }
                else
                {
                    Generator.SetCapStyle(ProgressCapStyle.Butt);
                }
            }
            else
            {
                Generator.SetStripeStyle(true, Attr.Extends.Line_Interval, Attr.Extends.Line_Uint_Width);
                Generator.SetCapStyle(ProgressCapStyle.Round);
            }

            if (Attr.Extends.Border_Color_Mode == 0)
            {
                Generator.SetBorderColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Border_Color)));
            }
            else
            {
                Generator.SetBorderColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Border_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Border_End_Color), 1)));
            }

            if (Attr.Extends.Background_Color_Mode == 0)
            {
                Generator.SetBackgroundColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Background_Color)));
            }
            else
            {
                Generator.SetBackgroundColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Background_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Background_End_Color), 1)));
            }

            if (Attr.Extends.Foreground_Color_Mode == 0)
            {
                Generator.SetForegroundColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Foreground_Color)));
            }
            else
            {
                Generator.SetForegroundColor(ColorConfig.CreateLinearGradient(GradientDirection.LeftToRight,
                    (ColorConvertFromString(Attr.Extends.Foreground_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Foreground_End_Color), 1)));
            }

            if (Attr.Extends.Percent_Font_Color_Mode == 0)
            {
                Generator.SetTextColor(ColorConfig.CreateSolid(ColorConvertFromString(Attr.Extends.Percent_Font_Color)));
            }
            else
            {
                Generator.SetTextColor(ColorConfig.CreateLinearGradient(GradientDirection.TopToBottom,
                    (ColorConvertFromString(Attr.Extends.Percent_Font_Start_Color), 0),
                    (ColorConvertFromString(Attr.Extends.Percent_Font_End_Color), 1)));
            }
            // Without an address controller the preview shows Icon_Value; with one, it shows the
            // word currently stored at VP.
            int curValue = Attr.Extends.Icon_Value;
            if (AddressController != null)
            {
                curValue = AddressController.ReadWORD(Attr.Extends.VP);
            }

            if (Attr.Extends.Filter_Set == 0)
            {
                ImageData = Generator.GetProgressImageSource(curValue);
            }
            else
            {
                ImageData = BitmapUtility.BackgroundFiltering(Generator.GetProgressImageSource(curValue), (byte)Attr.Extends.Filter_Set);
            }
        }

        /// <summary>
        /// Parses with the WPF ColorConverter; an unparseable string throws, which Initial turns
        /// into -1 but which propagates out of OnRender.
        /// </summary>
        private  Color ColorConvertFromString(string colorString)
        {
            return (Color)ColorConverter.ConvertFromString(colorString);
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // Device addresses are compared as 16-bit values.
            ushort address = (ushort)eventArgs.Address;
            // The range length comes from CalculateAddrLen, which is 1, so only a change at VP
            // itself redraws; with VP 0x1000, address 0x1000 redraws and 0x1001 does not.
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                // Only schedules a new OnRender, where ReinitImage reads the new value.
                InvalidateVisual();
            }
        }
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // Half-open range computed in int, so startAddress + length cannot wrap: with VP
            // 0xFFFF and length 1 the bound is 0x10000 and 0xFFFF is still included.
            return address >= startAddress && address < startAddress + length;
        }
        /// <summary>
        /// 在绘制时调用  
        /// </summary>
        /// <param name="dc"></param>
        protected override void OnRender(DrawingContext dc)
        {
            // The whole image is rebuilt on every render pass, which keeps it in step with both
            // attribute edits and the device value.
            ReinitImage();
            DrawImage(dc, ImageData);
            // The default mask is drawn after the image so it lies on top.
            DrawDefaultMask(dc);
        }

        public override int DrawBackground(DrawingContext dc)
        {
            // Draws nothing and reports success, because the generator image already contains the
            // bar's background ring.
            return 0;
        }

        public override int CalculateAddrLen()
        {
            // The widget occupies one word, the one at VP.
            return 1;
        }


        /// <summary>
        /// 重写Generate方法
        /// </summary>
        /// <param name="pageId"></param>
        /// <param name="buildTools"></param>
        /// <returns></returns>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            // 生成进度条背景的图标
            List<byte[]> imageDatas = GenerateIcons(buildTools.BackgroundImage);
            // The file id is read before the group is added, and iconBeginId returns the id given
            // to the first image of the group.
            int iconFileId = buildTools.IconICLBuilder.FileId;
            buildTools.IconICLBuilder.AddGroupFile(imageDatas, out int iconBeginId);

            // 添加图标

            DisplayVariableInfo info = new DisplayVariableInfo();
            info.PageId = (ushort)pageId;
            info.Mode = 90;
            info.Type = 0;
            info.SP = Attr.Extends.SP;
            info.LenDsc = 10;
            info.VP = Attr.Extends.VP;
            // Descriptor layout: bytes 0-3 hold X and Y, 4-7 the value range 0 to V_Max, 8-11 the
            // first and last icon ids, 12 the icon file id, and 13-17 single-byte flags and
            // ratios.
            ByteArrayHelper.WriteUInt16(ref info.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref info.Description, 2, (ushort)Geometry.Y);
            ByteArrayHelper.WriteUInt16(ref info.Description, 4, 0);
            ByteArrayHelper.WriteUInt16(ref info.Description, 6, Attr.Extends.V_Max);
            ushort iconId = (ushort)(iconBeginId);
            // The records note which descriptor offsets hold icon ids, alongside the values
            // written there.
            info.IconIdRecords.Add(new IconIdRecord(8, (ushort)0xFFFF, iconId));
            // The last id follows from the group size: 5 images starting at id 20 end at id 24; an
            // empty list would give one less than the start.
            ushort iconEndId = (ushort)(iconBeginId + (imageDatas.Count - 1));
            info.IconIdRecords.Add(new IconIdRecord(10, (ushort)0xFFFF, iconEndId));
            ByteArrayHelper.WriteUInt16(ref info.Description, 8, iconId);
            ByteArrayHelper.WriteUInt16(ref info.Description, 10, iconEndId);
            ByteArrayHelper.WriteByte(ref info.Description, 12, (byte)iconFileId);
            // Records that offset 12 holds the icon library file id written just above.
            info.FileIdRecords.Add(new FileIdRecord(FileIdType.AddressOfPICLibraryFile, 12, (byte)0xFF, (byte)iconFileId));
            // Byte 13 is 1 when no filter is set and 0 otherwise, the opposite sense of
            // Filter_Set.
            ByteArrayHelper.WriteByte(ref info.Description, 13, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
            ByteArrayHelper.WriteByte(ref info.Description, 14, (byte)Attr.Extends.Layer_Mode);
            ByteArrayHelper.WriteByte(ref info.Description, 15, (byte)Attr.Extends.ICON_Gamma);
            ByteArrayHelper.WriteByte(ref info.Description, 16, (byte)Attr.Extends.PIC_Gamma);
            // The mix ratio comes from Filter_Set clamped to at most 63, so a Filter_Set of 100 is
            // written as 63.
            int iconMixRatio = Attr.Extends.Filter_Set;
            if(iconMixRatio > 63)
            {
                iconMixRatio = 63;
            }
            ByteArrayHelper.WriteByte(ref info.Description, 17, (byte)iconMixRatio);
            buildTools.DisplayVariableBuilder.Add(info);
            // Stores Icon_Value at VP as the starting value, matching the first preview.
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.Icon_Value);
            return 0;
        }

        /// <summary>
        /// Produces one JPEG per progress step, each with the page background under the bar so the
        /// icon blends into the page.
        /// </summary>
        private List<byte[]> GenerateIcons(BitmapSource BackgroundImage)
        {
            List<byte[]> images = new List<byte[]>();

            // Step 1 asks the generator for every image; they are used in the order the returned
            // dictionary yields its values.
            List<BitmapSource> BitmapImages = Generator.GetAllProgressImageSources(1).Values.ToList();

            for (int i = 0; i < BitmapImages.Count; i++)
            {
                BitmapSource image = BitmapImages[i];
                // The crop area is at least as large as the generated image and at least as large
                // as the widget geometry.
                int sw = (int)Geometry.Width < image.PixelWidth ? image.PixelWidth : (int)Geometry.Width;
                int sh = (int)Geometry.Height < image.PixelHeight ? image.PixelHeight : (int)Geometry.Height;
                // Clips the crop so it does not pass the background's right edge; with X 700,
                // width 220 and a background 800 wide, sw becomes 100.
                if ((int)Geometry.X + sw > BackgroundImage.PixelWidth)
                {
                    sw = BackgroundImage.PixelWidth - (int)Geometry.X;
                }
                if ((int)Geometry.Y + sh > BackgroundImage.PixelHeight)
                {
                    sh = BackgroundImage.PixelHeight - (int)Geometry.Y;
                }
                // 截取背景，为了保证整个背景图片的分辨率不变，需要使用Drawing写法
                var cropped = new CroppedBitmap(
                    BackgroundImage,
                    new Int32Rect((int)Geometry.X, (int)Geometry.Y, sw, sh)
                );
                // 2. 绘制背景 + 前景
                var visual = new DrawingVisual();
                // The background crop is drawn first at its own size, then the progress image at
                // native pixel size over it.
                using (var dc = visual.RenderOpen())
                {
                    dc.DrawImage(cropped, new Rect(0, 0, sw, sh)); // 最底层：背景
                    dc.DrawImage(image, new Rect(0, 0, image.PixelWidth, image.PixelHeight)); // 上层
                }

                // 3. 渲染成一个新的 RenderTargetBitmap
                var rtb = new RenderTargetBitmap(
                    image.PixelWidth,
                    image.PixelHeight,
                    96, 96,
                    PixelFormats.Pbgra32
                );
                // The target is sized to the progress image, so any part of the crop beyond it is
                // cut away; 96 DPI keeps device units equal to pixels.
                rtb.Render(visual);

                // 4. 转为 Jpeg444
                int quality = GlobalParameters.GetIntParam(GlobalParamType.JpegQuality, 75);
                // JPEG quality comes from the global parameter, defaulting to 75 when it is not
                // set.
                images.Add(JpegHelper.ConvertToJpeg444(rtb, quality));
            }

            return images;
        }

        /// <summary>
        /// 绘制图片的函数
        /// </summary>
        /// <param name="dc"></param>
        /// <param name="bitmapImage"></param>
        private void DrawImage(DrawingContext dc, BitmapSource? bitmapImage)
        {
            // A missing bitmap is skipped without drawing.
            if (bitmapImage == null)
            {
                return;
            }

            // Drawn at the widget's origin at the bitmap's pixel size, without scaling to the
            // widget geometry.
            dc.DrawImage(bitmapImage, new Rect(0, 0, bitmapImage.PixelWidth, bitmapImage.PixelHeight));
        }
    }
}
