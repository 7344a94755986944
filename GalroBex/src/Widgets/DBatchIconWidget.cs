/*
 * Draws a batch of icons cut from one source bitmap, with placement and brightness read from
 * device memory, and emits the build record that describes the widget. Create runs Initial, which
 * deserializes the widget attributes that every later method reads through Attr. In simulator
 * mode, the first OnRender loads the source bitmap and calls LoadIconData, which builds one
 * IconDisplayInfo per data slot from three address blocks (VP, VP1 and VP2); DrawIcons then crops,
 * dims and draws each valid entry. OnAddressValueChanged maps a changed address back to the
 * affected slots and re-reads only those. Generate is the build-time path and writes the addresses
 * and icon source into a display-variable record.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using VeldeZa.Tools;
using DGUSIconLibrary;
using DGUSUtility.Common;
using DGUSUtility.Tools;
using GalroBex.Attribute;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GalroBex.Widgets
{
    public class DBatchIconWidget : DWidget
    {
        public static readonly string s_widname = "BatchIcon";

        /// <summary>
        /// Filled by Initial from the widget JSON; every other method dereferences Attr.Extends, so
        /// it must be set before rendering, address events or Generate run.
        /// </summary>
        private DBatchIconWidgetAttr Attr;

        /// <summary>
        /// Returns null when Initial fails, so a caller never receives a widget whose Attr is
        /// unset.
        /// </summary>
        public static DWidget Create(string type, JObject jsonObject)
        {
            var widget = new DBatchIconWidget(type, jsonObject);

            if(widget.Initial() != 0)
            {
                return null;
            }

            return widget;
        }

        /// <summary>
        /// Shared atlas that every entry's SourceRect crops from; it is frozen after loading when
        /// it can be.
        /// </summary>
        private BitmapSource _iconSource;
        /// <summary>
        /// Set after the first load attempt whether or not it found a bitmap, so a failed load is
        /// not retried on later renders.
        /// </summary>
        private bool _isInitialized = false;

        /// <summary>
        /// Position i holds the entry for data slot i, including invalid slots, which lets
        /// UpdateSingleIconData index the list directly by slot number.
        /// </summary>
        private List<IconDisplayInfo> _iconDisplayList = new List<IconDisplayInfo>();
        
        public DBatchIconWidget(string type, JObject jsonObj) : base(type, jsonObj)
        {
            Classification = DWidgetClassification.Display;
        }

        /// <summary>
        /// Deserializes the whole JSON object, then hands its Base part and Extends.ND to the base
        /// Initial; any exception gives -1, which makes Create return null.
        /// </summary>
        public override int Initial()
        {
            try
            {
                Attr = JsonConvert.DeserializeObject<DBatchIconWidgetAttr>(JsonObject.ToString());
                Initial(Attr.Base, Attr.Extends.ND);
                return 0;
            }

            catch(Exception e)
            {
                return -1;
            }
        }

        /// <summary>
        /// The default mask is drawn in every mode, but icons are drawn only in simulator mode,
        /// because the icon data is read from the address controller.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            DrawDefaultMask(dc);

            var mode = GlobalParameters.GetIntParam(GlobalParamType.ApplicationMode);
            
            if(mode == (int)GlobalParameters.ApplicationMode.Simulator)
            {
                DrawIcons(dc);
            }
        }

        private void DrawIcons(DrawingContext dc)
        {
            // The source bitmap and the entry list are loaded lazily on the first simulator render
            // rather than in Initial.
            if(!_isInitialized)
            {
                InitializeIconSource();
                _isInitialized = true;
            }
            
            if(_iconSource == null)
            {
                return;
            }

            if(_iconDisplayList == null || _iconDisplayList.Count == 0)
            {
                return;
            }
            
            int drawCount = 0;
            int skipCount = 0;

            foreach(var iconInfo in _iconDisplayList)
            {
                if(!iconInfo.IsValid)
                {
                    skipCount++;
                    continue;
                }

                try
                {
                    // Skips any rectangle that is empty or lies partly outside the atlas, since
                    // CroppedBitmap cannot crop outside its source. Example: atlas 800 px wide, X
                    // = 780, Width = 40 gives 820 > 800, so the entry is skipped.
                    if(iconInfo.SourceRect.Width <= 0 || iconInfo.SourceRect.Height <= 0 ||
                       iconInfo.SourceRect.X < 0 || iconInfo.SourceRect.Y < 0 ||
                       iconInfo.SourceRect.X + iconInfo.SourceRect.Width > _iconSource.PixelWidth ||
                       iconInfo.SourceRect.Y + iconInfo.SourceRect.Height > _iconSource.PixelHeight)
                    {
                        skipCount++;
                        continue;
                    }

                    // The int casts lose nothing, because SourceRect is built from ushort values.
                    BitmapSource processedIcon = new CroppedBitmap(_iconSource,
                        new Int32Rect((int)iconInfo.SourceRect.X,
                                    (int)iconInfo.SourceRect.Y,
                                    (int)iconInfo.SourceRect.Width,
                                    (int)iconInfo.SourceRect.Height));

                    // 255 means full brightness, so the pixel copy is avoided for undimmed icons.
                    if(iconInfo.Brightness != 255)
                    {
                        processedIcon = ApplyBrightness(processedIcon, iconInfo.Brightness);
                    }

                    // DisplayRect has the same width and height as SourceRect, so the icon is
                    // drawn at its cropped size with no scaling.
                    dc.DrawImage(processedIcon, iconInfo.DisplayRect);
                    drawCount++;
                }
                catch(Exception e)
                {
                    skipCount++;
                }
            }
        }

        /// <summary>
        /// Converts the crop to Pbgra32, multiplies the blue, green and red bytes of each pixel by
        /// brightness/255, and leaves alpha alone. Example: brightness 128 gives a factor of about
        /// 0.502, so a channel of 200 becomes 100 after truncation. Because the colour is
        /// premultiplied, scaling it down keeps each channel at or below alpha. Any failure returns
        /// the undimmed source.
        /// </summary>
        private BitmapSource ApplyBrightness(BitmapSource source, byte brightness)
        {
            try
            {
                var convertedBitmap = new FormatConvertedBitmap();
                convertedBitmap.BeginInit();
                convertedBitmap.Source = source;
                convertedBitmap.DestinationFormat = System.Windows.Media.PixelFormats.Pbgra32;
                convertedBitmap.EndInit();

                // Pbgra32 has 32 bits per pixel, so a row is exactly width × 4 bytes with no
                // padding; a 50 px wide icon uses 200 bytes per row.
                int stride = convertedBitmap.PixelWidth * (convertedBitmap.Format.BitsPerPixel / 8);
                byte[] pixels = new byte[convertedBitmap.PixelHeight * stride];
                convertedBitmap.CopyPixels(pixels, stride, 0);

                float brightnessFactor = brightness / 255.0f;

                // Steps one pixel at a time; in Pbgra32 byte order, i+3 is alpha and is
                // deliberately left out of the loop.
                for(int i = 0; i < pixels.Length; i += 4)
                {
                    pixels[i] = (byte)(pixels[i] * brightnessFactor);
                    pixels[i + 1] = (byte)(pixels[i + 1] * brightnessFactor);
                    pixels[i + 2] = (byte)(pixels[i + 2] * brightnessFactor);
                }

                var result = BitmapSource.Create(
                    convertedBitmap.PixelWidth,
                    convertedBitmap.PixelHeight,
                    convertedBitmap.DpiX,
                    convertedBitmap.DpiY,
                    System.Windows.Media.PixelFormats.Pbgra32,
                    null,
                    pixels,
                    stride);

                // Freezing makes the new bitmap unmodifiable before it is drawn.
                result.Freeze();
                return result;
            }
            catch(Exception e)
            {
                return source;
            }
        }

        /// <summary>
        /// Writes the bitmap as a PNG into a DGUS_Debug folder on the desktop, creating the folder
        /// when needed; any I/O or encoding error is ignored.
        /// </summary>
        private void SaveBitmapToDesktop(BitmapSource bitmap, string filename)
        {
            try
            {
                string desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                string debugPath = Path.Combine(desktopPath, "DGUS_Debug", filename);
                
                Directory.CreateDirectory(Path.GetDirectoryName(debugPath));
                
                using(var fileStream = new FileStream(debugPath, FileMode.Create))
                {
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    encoder.Save(fileStream);
                }
            }
            catch(Exception e)
            {
                
            }
        }

        /// <summary>
        /// Icon_Source 0 takes the atlas from a capture of the parent visual; any other value loads
        /// it from the icon library by Icon_Path, and an empty path leaves it null. LoadIconData
        /// runs in both cases, so entries are built even without a bitmap; DrawIcons then stops at
        /// its null check.
        /// </summary>
        private void InitializeIconSource()
        {
            try
            {
                if(Attr.Extends.Icon_Source == 0)
                {
                    UpdateRegionBitmap();
                    
                    if(_iconSource != null && _iconSource.CanFreeze)
                    {
                        _iconSource.Freeze();
                    }
                }
                else
                {
                    if(!string.IsNullOrEmpty(Attr.Extends.Icon_Path))
                    {
                        _iconSource = IconLibrary.GetIcon(Attr.Extends.Icon_Path);
                        if(_iconSource != null && _iconSource.CanFreeze)
                        {
                            _iconSource.Freeze();
                        }
                    }
                }

                LoadIconData();
            }
            catch(Exception e)
            {
                
            }
        }
        
        /// <summary>
        /// Renders the Parent visual through a VisualBrush into a RenderWidth × RenderHeight bitmap
        /// at 96 DPI, so atlas pixel coordinates match the parent's layout coordinates. It does
        /// nothing when a bitmap already exists or outside simulator mode.
        /// </summary>
        private void UpdateRegionBitmap()
        {
            if(_iconSource != null)
            {
                return;
            }
            
            var appMode = GlobalParameters.GetIntParam(GlobalParamType.ApplicationMode);
            
            if(appMode == (int)GlobalParameters.ApplicationMode.Simulator)
            {
                
                var renderWidth = GlobalParameters.GetIntParam(GlobalParamType.RenderWidth);
                var renderHeight = GlobalParameters.GetIntParam(GlobalParamType.RenderHeight);

                var visualBrush = new VisualBrush(Parent as Visual);
                var drawingVisual = new DrawingVisual();

                using(DrawingContext drawingContext = drawingVisual.RenderOpen())
                {
                    drawingContext.DrawRectangle(visualBrush, null,
                        new Rect(0, 0, renderWidth, renderHeight));
                }

                var renderBitmap = new RenderTargetBitmap(
                    renderWidth,
                    renderHeight,
                    96,
                    96,
                    PixelFormats.Pbgra32);

                renderBitmap.Render(drawingVisual);
                _iconSource = renderBitmap;
            }
        }

        /// <summary>
        /// Rebuilds the list from scratch. Each slot i reads 4 bytes at VP + i*2: a 0x5A marker for
        /// validity, then the icon index, display mode and brightness. Valid slots then read a
        /// big-endian X/Y position at VP1 + i*2 and an 8-byte big-endian source rectangle at VP2 +
        /// IconIndex*4. It returns without touching the list when there is no address controller.
        /// </summary>
        private void LoadIconData()
        {
            if(AddressController == null)
            {
                return;
            }

            try
            {
                _iconDisplayList.Clear();

                // At most 4096 slots are read, whatever Data_Num says.
                int dataNum = Math.Min((int)Attr.Extends.Data_Num, 4096);
                int validCount = 0;

                for(int i = 0; i < dataNum; i++)
                {
                    var iconInfo = new IconDisplayInfo();
                    iconInfo.DataIndex = i;

                    // The ushort cast wraps addresses that pass 65535 back to the start of the
                    // address space.
                    ushort dataAddr = (ushort)(Attr.Extends.VP + i * 2);
                    byte[] validData = AddressController.ReadArray(dataAddr, 4);
                    
                    if(validData == null || validData.Length < 4)
                    {
                        iconInfo.IsValid = false;
                        // Failed reads still add an entry, so list positions keep matching slot
                        // numbers.
                        _iconDisplayList.Add(iconInfo);
                        continue;
                    }

                    iconInfo.IsValid = (validData[0] == 0x5A);
                    iconInfo.IconIndex = validData[1];
                    iconInfo.DisplayMode = validData[2];
                    iconInfo.Brightness = validData[3];

                    if(iconInfo.IsValid)
                    {
                        ushort posAddr = (ushort)(Attr.Extends.VP1 + i * 2);
                        byte[] posData = AddressController.ReadArray(posAddr, 4);
                        
                        if(posData == null || posData.Length < 4)
                        {
                            iconInfo.IsValid = false;
                        }
                        else
                        {
                            // High byte first. Example: bytes 0x01 0x2C 0x00 0x64 give hPos 300
                            // and vPos 100; with Geometry at (200, 50), the icon is drawn at (100,
                            // 50) relative to the widget.
                            ushort hPos = (ushort)((posData[0] << 8) | posData[1]);
                            ushort vPos = (ushort)((posData[2] << 8) | posData[3]);

                            ushort iconAddr = (ushort)(Attr.Extends.VP2 + iconInfo.IconIndex * 4);
                            byte[] iconData = AddressController.ReadArray(iconAddr, 8);
                            
                            if(iconData == null || iconData.Length < 8)
                            {
                                iconInfo.IsValid = false;
                            }
                            else
                            {
                                ushort srcX = (ushort)((iconData[0] << 8) | iconData[1]);
                                ushort srcY = (ushort)((iconData[2] << 8) | iconData[3]);
                                ushort width = (ushort)((iconData[4] << 8) | iconData[5]);
                                ushort height = (ushort)((iconData[6] << 8) | iconData[7]);

                                iconInfo.SourceRect = new Rect(srcX, srcY, width, height);
                                iconInfo.DisplayRect = new Rect(
                                    hPos - Geometry.X, 
                                    vPos - Geometry.Y, 
                                    width, 
                                    height);

                                validCount++;
                            }
                        }
                    }

                    _iconDisplayList.Add(iconInfo);
                }

                // Requests a redraw after the rebuild so the new entries appear.
                InvalidateVisual();
            }
            catch(Exception e)
            {
                
            }
        }

        /// <summary>
        /// The three range checks are independent, so one address that falls in more than one block
        /// refreshes each affected slot. Example: with VP = 0x1000, a change at 0x1005 gives slot
        /// (5)/2 = 2. The VP2 block spans (Data_Num + 1) × 4 units, and each icon-table entry is 4
        /// units wide.
        /// </summary>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            ushort changedAddr = (ushort)eventArgs.Address;
            bool needUpdate = false;

            if(IsAddressInRange(changedAddr, Attr.Extends.VP, Attr.Extends.Data_Num * 2))
            {
                int dataIndex = (changedAddr - Attr.Extends.VP) / 2;
                needUpdate |= UpdateSingleIconData(dataIndex);
            }

            if(IsAddressInRange(changedAddr, Attr.Extends.VP1, Attr.Extends.Data_Num * 2))
            {
                int dataIndex = (changedAddr - Attr.Extends.VP1) / 2;
                needUpdate |= UpdateSingleIconData(dataIndex);
            }

            if(IsAddressInRange(changedAddr, Attr.Extends.VP2, (Attr.Extends.Data_Num + 1) * 4))
            {
                int iconIndex = (changedAddr - Attr.Extends.VP2) / 4;
                needUpdate |= UpdateIconsByIconIndex(iconIndex);
            }

            if(needUpdate)
            {
                InvalidateVisual();
            }
        }

        /// <summary>
        /// Re-reads one slot in the same way as LoadIconData, and replaces the stored entry only
        /// when validity, icon index, brightness or either rectangle differs. DisplayMode is not
        /// compared, so a change to that byte alone leaves the stored entry as it is. When the list
        /// size does not equal Data_Num, it does a full reload and reports a change.
        /// </summary>
        private bool UpdateSingleIconData(int dataIndex)
        {
            if(dataIndex < 0 || dataIndex >= Attr.Extends.Data_Num)
            {
                return false;
            }

            if(_iconDisplayList == null || _iconDisplayList.Count != Attr.Extends.Data_Num)
            {
                LoadIconData();
                return true;
            }

            try
            {
                var oldInfo = _iconDisplayList[dataIndex];
                var newInfo = new IconDisplayInfo();
                newInfo.DataIndex = dataIndex;

                ushort dataAddr = (ushort)(Attr.Extends.VP + dataIndex * 2);
                byte[] validData = AddressController.ReadArray(dataAddr, 4);
                
                if(validData == null || validData.Length < 4)
                {
                    // A failed read of the control bytes keeps the old entry and reports no
                    // change.
                    return false;
                }

                newInfo.IsValid = (validData[0] == 0x5A);
                newInfo.IconIndex = validData[1];
                newInfo.DisplayMode = validData[2];
                newInfo.Brightness = validData[3];

                if(newInfo.IsValid)
                {
                    ushort posAddr = (ushort)(Attr.Extends.VP1 + dataIndex * 2);
                    byte[] posData = AddressController.ReadArray(posAddr, 4);
                    
                    if(posData == null || posData.Length < 4)
                    {
                        newInfo.IsValid = false;
                    }
                    else
                    {
                        ushort hPos = (ushort)((posData[0] << 8) | posData[1]);
                        ushort vPos = (ushort)((posData[2] << 8) | posData[3]);

                        ushort iconAddr = (ushort)(Attr.Extends.VP2 + newInfo.IconIndex * 4);
                        byte[] iconData = AddressController.ReadArray(iconAddr, 8);
                        
                        if(iconData == null || iconData.Length < 8)
                        {
                            newInfo.IsValid = false;
                        }
                        else
                        {
                            ushort srcX = (ushort)((iconData[0] << 8) | iconData[1]);
                            ushort srcY = (ushort)((iconData[2] << 8) | iconData[3]);
                            ushort width = (ushort)((iconData[4] << 8) | iconData[5]);
                            ushort height = (ushort)((iconData[6] << 8) | iconData[7]);

                            newInfo.SourceRect = new Rect(srcX, srcY, width, height);
                            newInfo.DisplayRect = new Rect(
                                hPos - Geometry.X, 
                                vPos - Geometry.Y, 
                                width, 
                                height);
                        }
                    }
                }

                bool hasChanged = (oldInfo.IsValid != newInfo.IsValid) || 
                                 (oldInfo.IconIndex != newInfo.IconIndex) ||
                                 (oldInfo.Brightness != newInfo.Brightness) ||
                                 (oldInfo.DisplayRect != newInfo.DisplayRect) ||
                                 (oldInfo.SourceRect != newInfo.SourceRect);

                if(hasChanged)
                {
                    _iconDisplayList[dataIndex] = newInfo;
                }

                return hasChanged;
            }
            catch(Exception e)
            {
                return false;
            }
        }

        /// <summary>
        /// Refreshes every valid slot that points at the changed icon-table entry; invalid slots
        /// are skipped because their icon index is not used for drawing.
        /// </summary>
        private bool UpdateIconsByIconIndex(int iconIndex)
        {
            bool needUpdate = false;
            
            for(int i = 0; i < _iconDisplayList.Count; i++)
            {
                if(_iconDisplayList[i].IsValid && _iconDisplayList[i].IconIndex == iconIndex)
                {
                    // The call comes before the ||, so it still runs for every match after an
                    // earlier one has already set needUpdate.
                    needUpdate = UpdateSingleIconData(i) || needUpdate;
                }
            }

            return needUpdate;
        }

        /// <summary>
        /// The range is half-open, and the addition is done in int, so the end does not wrap.
        /// Example: start 0xFFF0 with length 0x20 ends at 0x10010.
        /// </summary>
        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            return (address >= startAddress) && (address < (startAddress + length));
        }

        /// <summary>
        /// Nothing is drawn as a background; the icons and mask come from OnRender.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            return 0;
        }

        /// <summary>
        /// The address length reported for the widget is Data_Num.
        /// </summary>
        public override int CalculateAddrLen()
        {
            return Attr.Extends.Data_Num;
        }

        /// <summary>
        /// Holds one data slot. Rect is a struct, so the != comparisons in UpdateSingleIconData
        /// compare coordinates, not references.
        /// </summary>
        private class IconDisplayInfo
        {
            public bool IsValid { get; set; }
            public int IconIndex { get; set; }
            public byte DisplayMode { get; set; }
            public byte Brightness { get; set; }
            public Rect DisplayRect { get; set; }
            public Rect SourceRect { get; set; }
            public int DataIndex { get; set; }
        }

        /// <summary>
        /// Fills a display-variable record (mode 0x5A, type 0x09). The description layout is: bytes
        /// 0–1 VP1, 2–3 VP2, 4–5 Data_Num, 6 Icon_Source, 7 file id, 8–9 icon id, and 10–23 zero.
        /// With Icon_Source 0, the file and icon ids are zero. Otherwise the icon, at the widget's
        /// size, is added to the ICL builder; a missing image is logged and leaves the icon id at
        /// 65535. Offsets 7 and 8 are also registered in FileIdRecords and IconIdRecords next to
        /// the written ids.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            DisplayVariableInfo varAttr = new DisplayVariableInfo();

            varAttr.PageId = (ushort)pageId;
            varAttr.Mode = 0x5A;
            varAttr.Type = 0x09;
            varAttr.SP = Attr.Extends.SP;
            varAttr.LenDsc = 6;
            varAttr.VP = Attr.Extends.VP;

            ByteArrayHelper.WriteUInt16(ref varAttr.Description, 0, Attr.Extends.VP1);
            ByteArrayHelper.WriteUInt16(ref varAttr.Description, 2, Attr.Extends.VP2);
            ByteArrayHelper.WriteUInt16(ref varAttr.Description, 4, Attr.Extends.Data_Num);
            ByteArrayHelper.WriteByte(ref varAttr.Description, 6, (byte)Attr.Extends.Icon_Source);
            
            if(Attr.Extends.Icon_Source == 0)
            {
                ByteArrayHelper.WriteByte(ref varAttr.Description, 7, 0x00);
                ByteArrayHelper.WriteUInt16(ref varAttr.Description, 8, 0);
            }
            else
            {
                var icon = new DWidgetIconSource()
                {
                    Icon = Attr.Extends.Icon_Path,
                    RealUrl = IconLibrary.GetIconUrl(Attr.Extends.Icon_Path, (int)Geometry.Width, (int)Geometry.Height),
                    ImageData = null
                };

                icon.ImageData = IconLibrary.GetIcon(icon.RealUrl);
                int iclIconId = 65535;

                if(icon.ImageData != null)
                {
                    iclIconId = buildTools.IconICLBuilder.AddFile(icon.RealUrl);
                }
                else
                {
                    Logger.Error(String.Format("BatchIconWidget: Generate fail. Icon not found, url: {0}", Attr.Extends.Icon_Path));
                }

                ByteArrayHelper.WriteByte(ref varAttr.Description, 7, (byte)buildTools.IconICLBuilder.FileId);
                varAttr.FileIdRecords.Add(new FileIdRecord(FileIdType.ICL, 7, 0xFF, buildTools.IconICLBuilder.FileId));

                ushort icon_id = (ushort)iclIconId;
                ByteArrayHelper.WriteUInt16(ref varAttr.Description, 8, icon_id);
                varAttr.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, icon_id));
            }

            // Clears the remaining description bytes 10 to 23.
            for(int i = 0; i < 14; i++)
            {
                ByteArrayHelper.WriteByte(ref varAttr.Description, 10 + i, 0x00);
            }

            buildTools.DisplayVariableBuilder.Add(varAttr);

            return 0;
        }

    }
}
