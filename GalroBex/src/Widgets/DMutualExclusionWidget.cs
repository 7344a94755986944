/*
 * A display widget that shows one image out of a configured set, chosen by the 16-bit value stored
 * at address VP. Initial parses the widget JSON into Attr and builds IconInfos, where a zip icon
 * becomes several entries with consecutive values starting at its configured value. On each render
 * the current value is read through AddressController, or taken from Icon_Value when there is
 * none, and the matching image is drawn, else the value-0 image. Generate writes one
 * display-variable record for each icon with a nonzero value, then seeds VP with Icon_Value.
 */
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalroBex.Widgets
{
    public class DMutualExclusionWidget : DWidget
    {
        public static readonly string s_widname = "MutualExclusion";

        /// <summary>
        /// Set after the first preview render has written Icon_Value to VP, so that seeding happens
        /// once per instance and later device writes are not overwritten.
        /// </summary>
        private bool _previewInitialized = false;
        private DMutualExclusionWidgetAttr Attr;
        /// <summary>
        /// 图片信息列表
        /// </summary>
        private List<DWidgetIconSourceEx> IconInfos;

        /// <summary>
        /// OnRender reassigns this on every render, so a value set by OnAddressValueChanged only
        /// lasts until the next read from AddressController.
        /// </summary>
        private ushort IconValue;

        /// <summary>
        /// Returns null when Initial fails, so callers must check for null before using the widget.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            DMutualExclusionWidget widget = new DMutualExclusionWidget(type, jsonObject);
            if (widget.Initial() != 0)
            {
                return null;
            }
            return widget;
        }

        public DMutualExclusionWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
            IconInfos = new List<DWidgetIconSourceEx>();
        }

        /// <summary>
        /// Any exception from deserializing, from the base Initial with the ND attribute, or from
        /// loading images yields -1, which makes Create reject the widget.
        /// </summary>
        public override int Initial()
        {
            base.Initial();
            try
            {
                Attr = JsonConvert.DeserializeObject<DMutualExclusionWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                InitImage();
                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        private void InitImage()
        {
            // Clearing first keeps a repeated call from adding duplicate entries.
            IconInfos.Clear();
            foreach (DIconDisplayIconInfo item in Attr.Extends.Icons)
            {
                if (!string.IsNullOrWhiteSpace(item.Icon))
                {
                    if (Path.GetExtension(item.Icon).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                    {
                        ///ZIP文件，解压后得到图片路径
                        var zipIconPaths = IconLibrary.GetZipIconPaths(item.Icon);
                        if (zipIconPaths != null && zipIconPaths.Count > 0)
                        {
                            // Offsets each zip image from the entry's value: a zip at Value 10
                            // holding three images gives 10, 11 and 12. An image that fails to
                            // load takes no value, because index is only incremented after a
                            // successful add.
                            var index = 0;
                            foreach (var zipIconPath in zipIconPaths)
                            {
                                ///获取BitmapSource
                                var bitmap = IconLibrary.GetZipIcon(item.Icon, zipIconPath)!;
                                if (bitmap == null)
                                {
                                    Logger.Error($"Get Zip icon fail. path: {zipIconPath}.");
                                    continue;
                                }
                                // RealUrl here is resolved from the zip path itself, and
                                // ReinitImage skips zip entries, so it never reloads them from
                                // this URL.
                                DWidgetIconSourceEx iconsInfo = new Widgets.DWidgetIconSourceEx()
                                {
                                    Value = (ushort)(item.Value + index),
                                    Icon = item.Icon,
                                    RealUrl = IconLibrary.GetIconUrl(item.Icon, (int)Geometry.Width, (int)Geometry.Height),
                                    ImageData = null
                                };
                                // Filter_Set is truncated to a byte and passed as the filter
                                // setting for the decoded bitmap.
                                iconsInfo.ImageData = IconLibrary.FilterBackground(bitmap, (byte)Attr.Extends.Filter_Set);
                                IconInfos.Add(iconsInfo);
                                index++;
                            }
                        }
                    }
                    else
                    {
                        DWidgetIconSourceEx iconsInfo = new DWidgetIconSourceEx()
                        {
                            Value = item.Value,
                            Icon = item.Icon,
                            RealUrl = IconLibrary.GetIconUrl(item.Icon, (int)Geometry.Width, (int)Geometry.Height),
                            ImageData = null
                        };
                        // The image is loaded from the size-specific URL, and storing that URL
                        // lets ReinitImage detect a later size change.
                        iconsInfo.ImageData = IconLibrary.GetIconAndFilterBackground(iconsInfo.RealUrl, (byte)Attr.Extends.Filter_Set);
                        IconInfos.Add(iconsInfo);
                    }
                }
            }
        }

        private void ReinitImage()
        {
            // OnRender calls this on every render, so it rebuilds nothing unless the URL resolved
            // for the current Geometry differs from the stored one.
            foreach (var item in IconInfos)
            {
                // Entries that never loaded an image, and images taken from a zip, are left as
                // they are.
                if (item.ImageData == null || Path.GetExtension(item.Icon).Equals(".zip", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                var newRealUrl = IconLibrary.GetIconUrl(item.Icon, (int)Geometry.Width, (int)Geometry.Height);
                if (newRealUrl != item.RealUrl)
                {
                    item.RealUrl = newRealUrl;
                    item.ImageData = IconLibrary.GetIconAndFilterBackground(item.RealUrl, (byte)Attr.Extends.Filter_Set)!;
                }
            }
        }

        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            ushort address = (ushort)eventArgs.Address;
            // The widget covers one word (CalculateAddrLen), so with VP 0x1000 only a change at
            // 0x1000 triggers a redraw.
            if (!IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                return;
            }
            // When there is no AddressController, the configured Icon_Value is used instead.
            ushort newValue = AddressController?.ReadWORD((int)Attr.Extends.VP) ?? Attr.Extends.Icon_Value;
            IconValue = newValue;
            InvalidateVisual();
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            // Half-open range. The sum is computed as int, so a VP of 0xFFFF does not wrap around.
            return address >= startAddress && address < startAddress + length;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // In preview mode the first render writes Icon_Value to VP. This gives the preview the
            // same starting value that Generate writes through VariableInitBuilder.
            if (GlobalParameters.GetIntParam(GlobalParamType.IsPreviewing) == 1)
            {
                if (AddressController != null && !_previewInitialized)
                {
                    AddressController.WriteWORD((int)Attr.Extends.VP, Attr.Extends.Icon_Value);
                    _previewInitialized = true;
                }
            }
            // Images are refreshed before drawing so that they match the current Geometry.
            ReinitImage();
            IconValue = Attr.Extends.Icon_Value;
            if (AddressController != null)
            {
                IconValue = AddressController.ReadWORD((int)Attr.Extends.VP);
            }

            DrawVariableIcon(dc);
            DrawDefaultMask(dc);
        }

        /// <summary>
        /// 绘制显示图标
        /// </summary>
        /// <param name="dc"></param>
        private void DrawVariableIcon(DrawingContext dc)
        {
            // If two entries share a value, for example a zip expansion overlapping a later entry,
            // the first one wins. The value-0 entry is the fallback when nothing matches or the
            // match has no image.
            var iconInfo = IconInfos.FirstOrDefault(x => x.Value == IconValue);
            var defaultIconInfo = IconInfos.FirstOrDefault(x => x.Value == 0);
            if (iconInfo?.ImageData != null)
            {
                DrawImage(dc, iconInfo.ImageData);
            }
            else if (defaultIconInfo?.ImageData != null)
            {
                DrawImage(dc, defaultIconInfo.ImageData);
            }
        }

        /// <summary>
        /// 绘制背景
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            // Only the first non-empty icon with Value 0 is drawn, loaded fresh rather than taken
            // from IconInfos. The method returns 1 once such an entry is found, even if its image
            // then fails to load.
            foreach (var item in Attr.Extends.Icons)
            {
                if (!string.IsNullOrWhiteSpace(item.Icon) && item.Value == 0)
                {
                    var bitmapImage = IconLibrary.GetIconAndFilterBackground(
                        IconLibrary.GetIconUrl(item.Icon, (int)Geometry.Width, (int)Geometry.Height), (byte)Attr.Extends.Filter_Set);
                    DrawImage(dc, bitmapImage);
                    return 1;
                }
            }
            return 0;
        }

        /// <summary>
        /// 返回控件的寻址方式
        /// </summary>
        public override int ReturnMode()
        {
            return 1;
        }

        /// <summary>
        /// 返回地址长度
        /// </summary>
        public override int CalculateAddrLen()
        {
            // One word of address space, which OnAddressValueChanged uses for its range check.
            return 1;
        }

        /// <summary>
        /// 生成(机器码文件)
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            return GenerateVariableIcon(pageId, buildTools);
        }

        private int GenerateVariableIcon(int pageId, FileBuildTools buildTools)
        {
            // Value-0 entries are skipped because they are drawn as the background. Each remaining
            // entry becomes its own group holding a single JPEG.
            foreach (var item in Attr.Extends.Icons)
            {
                if (item.Value == 0 || string.IsNullOrWhiteSpace(item.Icon))
                {
                    continue;
                }
                List<byte[]> jpegGroup = new List<byte[]>();
                var bitmapImage = IconLibrary.GetIconWithSmartBackground(
                        IconLibrary.GetIconUrl(item.Icon, (int)Geometry.Width, (int)Geometry.Height), (int)Geometry.Width, (int)Geometry.Height);
                // JPEG quality comes from the global parameter, defaulting to 75.
                int jpgQuality = GlobalParameters.GetIntParam(GlobalParamType.JpgQuality, 75);
                byte[] jpg = JpegHelper.ConvertToJpeg444(bitmapImage, jpgQuality);
                jpegGroup.Add(jpg);

                int groupId;
                // The file id is read before the group is added and is written at byte 12 of the
                // description.
                int iconFileId = buildTools.IconICLBuilder.FileId;
                buildTools.IconICLBuilder.AddGroupFile(jpegGroup, out groupId);

                int begin = item.Value;
                // With one image per group, end equals begin, so a Value of 5 gives the range
                // 5..5.
                int end = begin + jpegGroup.Count - 1;

                DisplayVariableInfo eleVariable = new DisplayVariableInfo();
                eleVariable.PageId = (ushort)pageId;
                eleVariable.Mode = (byte)DGUSDisplayVariableOption.Mode.Overlay;
                eleVariable.Type = (byte)DGUSDisplayVariableOption.Type.Icon;
                eleVariable.SP = Attr.Extends.SP;
                eleVariable.LenDsc = 0x0A;
                eleVariable.VP = Attr.Extends.VP;

                // Description layout: bytes 0-3 hold X and Y, 4-7 the value range, 8-11 the first
                // and last icon ids, 12 the icon file id, and 13-17 the single-byte settings.
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 0, (ushort)Geometry.X);
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 2, (ushort)Geometry.Y);
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 4, (ushort)begin);
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 6, (ushort)end);

                ushort iconId = (ushort)groupId;
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 8, iconId);
                // Each record keeps the offset where an id was written together with that id.
                eleVariable.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, iconId));

                // With one JPEG this equals groupId, so the first and last icon ids match.
                iconId = (ushort)(groupId + jpegGroup.Count - 1);
                ByteArrayHelper.WriteUInt16(ref eleVariable.Description, 10, iconId);
                eleVariable.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, iconId));

                ByteArrayHelper.WriteByte(ref eleVariable.Description, 12, (byte)iconFileId);
                eleVariable.FileIdRecords.Add(new FileIdRecord(VeldeZa.Tools.FileIdType.IconFileId, 12, 0xFF, iconFileId));

                // Byte 13 is 1 exactly when Filter_Set is 0.
                ByteArrayHelper.WriteByte(ref eleVariable.Description, 13, (byte)(Attr.Extends.Filter_Set == 0 ? 1 : 0));
                ByteArrayHelper.WriteByte(ref eleVariable.Description, 14, (byte)Attr.Extends.Layer_Mode);
                ByteArrayHelper.WriteByte(ref eleVariable.Description, 15, (byte)Attr.Extends.ICON_Gamma);
                ByteArrayHelper.WriteByte(ref eleVariable.Description, 16, (byte)Attr.Extends.PIC_Gamma);
                int thr = Attr.Extends.Filter_Set;
                // Byte 17 is capped at 63, so a Filter_Set of 100 writes 63.
                if (thr > 63)
                {
                    thr = 63;
                }
                ByteArrayHelper.WriteByte(ref eleVariable.Description, 17, (byte)thr);

                buildTools.DisplayVariableBuilder.Add(eleVariable);
            }

            // Runs after the loop, so VP is initialised even when no record was written.
            buildTools.VariableInitBuilder.WriteWORD((int)Attr.Extends.VP, Attr.Extends.Icon_Value);
            return 0;
        }

        private void DrawImage(DrawingContext dc, BitmapSource bitmapImage)
        {
            if (bitmapImage == null)
            {
                return;
            }
            // Drawn at the origin at the bitmap's own pixel size, not scaled to Geometry.
            dc.DrawImage(bitmapImage, new System.Windows.Rect(0, 0, bitmapImage.PixelWidth, bitmapImage.PixelHeight));
        }
    }
}
