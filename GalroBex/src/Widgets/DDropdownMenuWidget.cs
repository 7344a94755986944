/*
 * Implements a dropdown menu widget that shows the item chosen by a device word and opens a
 * clickable item list, then emits that behaviour as touch and icon configuration when the project
 * is built. Create builds the widget from JSON, and Initial deserializes the attributes and
 * prepares a shared DropdownMenuGenerator that renders every item image. Rendering, the overlay
 * list and the build steps all draw from that one generator, so each of them sets the dropdown
 * style (single item or list) before asking it for images. A click opens a transparent overlay on
 * the parent Canvas; picking an item stores the index in Menu_Value and writes it to the VP word,
 * whose change then triggers a redraw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GalroBex.Attribute;
using VeldeZa.Tools;
using DGUSUtility.Tools;
using DGUSUtility.Common;
using DGUSIconLibrary;
using System.IO;

namespace GalroBex.Widgets
{
    public class DDropdownMenuWidget : DWidget
    {
        /// <summary>
        /// Widget type name for this class, kept in a static field so it can be read without an
        /// instance.
        /// </summary>
        public static readonly string s_widname = "DropdownMenu";
        /// <summary>
        /// 属性
        /// </summary>
        private GalroBex.Attribute.DDropdownMenuWidgetAttr Attr;

        /// <summary>
        /// Set by InitImage; the members that use it dereference it with ! and so expect Initial to
        /// have succeeded.
        /// </summary>
        private DropdownMenuGenerator? Generator;
        
        /// <summary>
        /// Image shown in the widget box; it is replaced whenever a new item is rendered.
        /// </summary>
        private BitmapSource? ImageData;

        /// <summary>
        /// 初始值
        /// </summary>
        private ushort InitValue;

        /// <summary>
        /// True from the click that opens the list until an item is picked, so a second click
        /// cannot stack another overlay.
        /// </summary>
        private bool _menuShown;
        /// <summary>
        /// Transparent layer added to the parent Canvas while the list is open; null when closed.
        /// </summary>
        private Canvas? _overlay;
        /// <summary>
        /// Area of the open list in parent Canvas coordinates: it starts directly under the widget
        /// and spans Total_Num rows of the widget's height.
        /// </summary>
        private Rect _menuAbsRect;
        
        /// <summary>
        /// 静态创建方法
        /// </summary>
        /// <param name="type">控件类型</param>
        /// <param name="jsonObject">JSON 数据</param>
        /// <returns>创建的控件实例</returns>
        public static DWidget? Create(string type, JObject jsonObject)
        {
            // Construction only stores the JSON; nothing is parsed until Initial runs.
            var dWidget = new DDropdownMenuWidget(type, jsonObject);
            // 初始化控件
            if (dWidget.Initial() != 0)
            {
                // A widget whose attributes cannot be parsed or whose image cannot be built is
                // dropped rather than returned half-initialised.
                return null;
            }
            return dWidget;
        }

        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="type">控件类型</param>
        /// <param name="jsonObj">JSON 数据</param>
        public DDropdownMenuWidget(string type, JObject jsonObj)
            : base(type, jsonObj)
        {
            // Marks the widget as a touch widget.
            Classification = DWidgetClassification.Touch;
        }

        /// <summary>
        /// 初始化控件
        /// </summary>
        /// <returns>初始化结果，0 表示成功，其他值表示失败</returns>
        public override int Initial()
        {
            // Any exception from deserialization, base initialisation or image building turns into
            // -1, which makes Create return null.
            try
            {
                Attr = JsonConvert.DeserializeObject<DDropdownMenuWidgetAttr>(JsonObject.ToString());

                // Base setup must come first because InitImage sizes the generator from Geometry.
                Initial(Attr.Base, Attr.Extends.ND);

                InitImage();

                return 0;
            }
            catch (Exception)
            {
                return -1;
            }
        }

        /// <summary>
        /// 初始化图像
        /// </summary>
        private void InitImage()
        {
            Generator = new DropdownMenuGenerator((int)Geometry.Width, (int)Geometry.Height, Attr.Extends.Text_Items);

            // The colour is masked to its low 24 bits and converted; the result is split into
            // three bytes, highest byte first, for the generator.
            int bkImageColor = Utility.Rgb565To888(Attr.Extends.Background_Color & 0xFFFFFF);
            Generator.SetBackgroundColor((byte)(bkImageColor >> 16), (byte)(bkImageColor >> 8), (byte)(bkImageColor >> 0));
            int textImageColor = Utility.Rgb565To888(Attr.Extends.Text_Color & 0xFFFFFF);
            Generator.SetTextColor((byte)(textImageColor >> 16), (byte)(textImageColor >> 8), (byte)(textImageColor >> 0));

            // Turns the border on with a width of 2; the null third argument is passed through
            // unchanged.
            Generator.SetBorder(true, 2, null);

            Generator.SetTextAlignment((HorizontalTextAlignment)((int)Attr.Extends.ALN_Mode));
            Generator.SetTotalCount((int)Attr.Extends.Total_Num);

            // Font_ID 0, an empty path or a missing font file all fall back to the 12-size ASCII
            // font, so a broken font reference never stops initialisation.
            if (Attr.Extends.Font_ID == 0)
            {
                Generator.UseAsciiFont(12);
            }
            else
            {
                string filePath = IconLibrary.GetFontFilePathById(Attr.Extends.Font_ID);
                if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
                {
                    Generator.UseAsciiFont(12);
                }
                else
                {
                    Generator.UseFontLibrary(filePath);
                }
            }

            // 自动绘制保存NowMenuString，恢复成BMP格式
            Generator.SetImageFormat(DropdownImageFormat.BMP);
            // Generated images go to an Images folder under the project path, which is created on
            // first use.
            string outPutRootPath = Path.Combine(GlobalParameters.GetParam(GlobalParamType.ProjectPath)!, "Images");
            if (!Directory.Exists(outPutRootPath))
            {
                Directory.CreateDirectory(outPutRootPath);
            }
            Generator.SetOutputFolder(outPutRootPath);

            Generator.SetDropdownStyle(DropdownStyle.MenuItemStyle);
            // Renders the initially selected item; Menu_Value is also kept as InitValue, the
            // fallback used when the device word is out of range.
            var imgData = Generator.GetMenuItemImage(Attr.Extends.Menu_Value);
            ImageData = imgData.ImageSource;
            InitValue = Attr.Extends.Menu_Value;
        }

        /// <summary>
        /// Rebuilds the item image only when the widget size no longer matches the cached image, so
        /// redraws without a resize reuse it.
        /// </summary>
        private void ReinitImage()
        {
            if (ImageData is not null
                && (ImageData.PixelWidth != (int)Geometry.Width
                || ImageData.PixelHeight != (int)Geometry.Height))
            {
                Generator!.SetSize((int)Geometry.Width, (int)Geometry.Height);
                Generator.SetDropdownStyle(DropdownStyle.MenuItemStyle);
                var imgData = Generator.GetMenuItemImage(Attr.Extends.Menu_Value);
                ImageData = imgData.ImageSource;
            }
        }
        
        /// <summary>
        /// 重绘函数
        /// </summary>
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            // 设置尺寸并绘图
            ReinitImage();

            #region 解析值

            // Without an address controller the last rendered image is shown as is.
            if (AddressController is not null)
            {
                int menuIndex;

                var value = AddressController.ReadWORD(Attr.Extends.VP);
                // The word is used only when it is a valid item index; for example with Total_Num
                // 4 a value of 7 shows the InitValue item instead.
                if (value >= 0 && value < Attr.Extends.Total_Num)
                {
                    menuIndex = value;
                }
                else
                {
                    menuIndex = InitValue;
                }
                
                // The style is reset here because the list code and GetItemsImage switch the
                // shared generator to ListStyle.
                Generator!.SetDropdownStyle(DropdownStyle.MenuItemStyle);
                var imgData = Generator.GetMenuItemImage(menuIndex);
                ImageData = imgData.ImageSource;
            }

            #endregion

            if (ImageData is not null)
            {
                dc.DrawImage(ImageData, new Rect(0, 0, this.Geometry.Width, this.Geometry.Height));
            }

            // 绘制遮挡（包括遮挡、指针、遮挡层）
            DrawDefaultMask(dc);
        }
        
        /// <summary>
        /// 响应地址值改变的时候，调用这个函数刷新控件
        /// </summary>
        /// <param name="eventArgs">事件参数，包含地址信息。</param>
        public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs)
        {
            // 解析数据并重新绘制
            ushort address = (ushort)eventArgs.Address;
            // With an address length of 1 only the VP word itself triggers a redraw; for VP
            // 0x1000, a change at 0x1001 is ignored.
            if (IsAddressInRange(address, Attr.Extends.VP, CalculateAddrLen()))
            {
                InvalidateVisual();
            }
        }

        private bool IsAddressInRange(ushort address, ushort startAddress, int length)
        {
            return address >= startAddress && address < startAddress + length;
        }
        
        /// <summary>
        /// Opens the item list on a click inside the widget's height; every click here is marked
        /// handled so it does not reach other elements.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            Focus();
            
            // Thumbnails are inert: the click is swallowed and no menu opens.
            if (DisplayMode is DWidgetDisplayMode.Thumbnail)
            {
                e.Handled = true;
                return;
            }
            if (_menuShown)
            {
                // 如果已在显示，阻止别的地方再弹
                e.Handled = true;
                return;
            }

            // Only the vertical position is tested; the horizontal position is not checked.
            var clickPos = e.GetPosition(this);
            // 命中主按钮区域 → 展开菜单
            if (clickPos.Y >= 0 && clickPos.Y <= Geometry.Height)
            {
                _menuShown = true;
                ShowMenuOverlay();
                InvalidateVisual(); // 仅用于更新外观（可选）
            }

            e.Handled = true;
        }
        
        /// <summary>
        /// Builds the list as one Image per item on a full-size transparent layer over the parent
        /// Canvas, so clicks anywhere on that Canvas reach the overlay while it is open.
        /// </summary>
        private void ShowMenuOverlay()
        {
            if (_overlay is not null)
                return;
            
            // Positioning relies on Canvas.SetLeft and SetTop, so the list is shown only when the
            // parent is a Canvas.
            if (this.Parent is not Canvas parentCanvas) 
                return;
                
            // 透明全屏遮罩层
            _overlay = new Canvas
            {
                Background = Brushes.Transparent,
                IsHitTestVisible = true,
                Width = parentCanvas.ActualWidth,
                Height = parentCanvas.ActualHeight
            };
            parentCanvas.Children.Add(_overlay);
            Canvas.SetLeft(_overlay, 0);
            Canvas.SetTop(_overlay, 0);

            _menuAbsRect = new Rect(
                Geometry.X,
                Geometry.Y + Geometry.Height,
                Geometry.Width,
                Geometry.Height * Attr.Extends.Total_Num);

            // 菜单项背景图
            Generator!.SetDropdownStyle(DropdownStyle.ListStyle);
            // Item i is placed i row heights below the list top; with Geometry.Y 100 and height
            // 30, item 2 starts at 100 + 30 + 60 = 190.
            for (int i = 0; i < Attr.Extends.Total_Num; i++)
            {
                var imgData = Generator.GetMenuItemImage(i);
                var menuImage = new System.Windows.Controls.Image
                {
                    Source = imgData.ImageSource
                };

                double itemTop = _menuAbsRect.Y + i * Geometry.Height;
                Canvas.SetLeft(menuImage, _menuAbsRect.X);
                Canvas.SetTop(menuImage, itemTop);

                _overlay.Children.Add(menuImage);
            }
            
            // 绘制完还是要恢复样式，否则不会更新背景
            Generator.SetDropdownStyle(DropdownStyle.MenuItemStyle);

            // 鼠标点击处理
            _overlay.MouseLeftButtonDown += Overlay_MouseLeftButtonDown;
        }

        /// <summary>
        /// Removes the overlay from the parent and redraws so the widget reflects any new
        /// selection.
        /// </summary>
        private void HideMenuOverlay()
        {
            if (_overlay is null)
                return;
            
            (this.Parent as Canvas)?.Children.Remove(_overlay);
            _overlay = null;
            InvalidateVisual();
        }

        /// <summary>
        /// Turns a click on the overlay into an item index, stores it and closes the list.
        /// </summary>
        private void Overlay_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var pos = e.GetPosition(_overlay!);

            // A click outside the list area is swallowed and leaves the list open.
            if (!_menuAbsRect.Contains(pos))
            {
                e.Handled = true;
                return;
            }

            // 命中菜单某项
            int index = (int)((pos.Y - _menuAbsRect.Y) / Geometry.Height);
            if (index >= 0 && index < Attr.Extends.Total_Num)
            {
                // Updating Menu_Value also changes the value later written as the VP initial value
                // by GenerateMenuIcon; InitValue keeps the value from initialisation.
                Attr.Extends.Menu_Value = (ushort)index;
                if (AddressController is not null)
                    AddressController.WriteWORD(Attr.Extends.VP, (ushort)index);
            }

            EndMenuInput();
            e.Handled = true;
        }

        private void EndMenuInput()
        {
            _menuShown = false;
            HideMenuOverlay();
        }
        
        /// <summary>
        /// Page id stored in the Pic_Item attribute.
        /// </summary>
        public int GetItemPageId()
        {
            return Attr.Extends.Pic_Item;
        }

        /// <summary>
        /// Returns the list-style images of all items; the generator is left in ListStyle, which
        /// the other callers reset before use.
        /// </summary>
        public List<BitmapSource> GetItemsImage()
        {
            Generator!.SetDropdownStyle(DropdownStyle.ListStyle);
            return Generator.GetAllMenuItemImages().Select(p => p.ImageSource).ToList();
        }
        
        /// <summary>
        /// Draws the cached item image only, without reading the device word.
        /// </summary>
        public override int DrawBackground(DrawingContext dc)
        {
            if (ImageData is not null)
            {
                dc.DrawImage(ImageData, new Rect(0, 0, this.Geometry.Width, this.Geometry.Height));
            }
            return 0;
        }
        
        /// <summary>
        /// 计算地址长度
        /// </summary>
        /// <returns>地址长度，单位 WORD</returns>
        public override int CalculateAddrLen()
        {
            // VP
            return 1;
        }
        
        #region Generate

        /// <summary>
        /// Build output: one touch entry that opens the menu, one icon display variable bound to
        /// VP, and one touch entry per list row.
        /// </summary>
        public override int Generate(int pageId, FileBuildTools buildTools)
        {
            GenerateDropdownMenu(pageId, buildTools);
            GenerateBasicTouch(Attr.Extends.Pic_Item, pageId, buildTools);
            return 0;
        }

        private void GenerateDropdownMenu(int pageId, FileBuildTools buildTools)
        {
            GenerateMenuTouch(pageId, buildTools);
            GenerateMenuIcon(pageId, buildTools);
        }

        private void GenerateMenuTouch(int pageId, FileBuildTools buildTools)
        {
            // With Use_Voice_ID set, the voice id goes into the bits above bit 10 of PageId; for
            // voice 3 on page 5 that gives 3 << 10 | 5 = 3077. With Use_Keying_KV set, coordinates
            // are replaced by key codes: Keying_KV 4 gives Xs 0xFF03, Ys 0, Xe 0xFF04, Ye 1.
            TouchCommand tc = new TouchCommand
            {
                PageId = (ushort)(Attr.Extends.Use_Voice_ID == 0 ? pageId : ((Attr.Extends.Voice_ID) << 10 | pageId)),
                Xs = Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.X : (ushort)(0xFF00 | (Attr.Extends.Keying_KV - 1)),
                Ys = Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Y : 0,
                Xe = Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Right : (ushort)(0xFF00 | Attr.Extends.Keying_KV),
                Ye = Attr.Extends.Use_Keying_KV == 0 ? (ushort)Geometry.Bottom : 1,
                NextPage = (ushort)0xFF00,
                PicOn = (ushort)0xFF00,
                TPCode = Attr.Extends.Auto_Up == 0 ? (ushort)0xFD01 : (ushort)0xFE01,
                TPFun = new byte[32]
            };

            #region 指令部分

            // TPFun is a fixed 32-byte block: marker, VP, mode, item page, list rectangle, list
            // origin and zero padding at fixed offsets.
            ByteArrayHelper.WriteByte(ref tc.TPFun, 0, 0xFE);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 1, Attr.Extends.VP);

            int mode = Attr.Extends.VP_Mode;
            // VP_Mode values 0 to 2 are written directly; higher values become 0x10 plus the low
            // nibble of Write_Bit, so Write_Bit 5 gives 0x15.
            if (mode > 2)
            {
                mode = (0x10 | (Attr.Extends.Write_Bit & 0x0F));
            }
            ByteArrayHelper.WriteByte(ref tc.TPFun, 3, (byte)mode);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 4, (ushort)Attr.Extends.Pic_Item);

            // 当前位图的左上角 X 坐标
            ushort xs = (ushort)Math.Round(Geometry.X);
            // 当前位图的左上角 Y 坐标
            ushort ys = (ushort)Math.Round(Geometry.Y + Geometry.Height);
            // 当前位图的右下角 X 坐标
            ushort xe = (ushort)Math.Round(Geometry.Right);
            // 当前位图的右下角 Y 坐标
            ushort ye = (ushort)Math.Round(Geometry.Bottom + Geometry.Height * Attr.Extends.Total_Num);

            // The rectangle matches the overlay list area: one row below the widget down to
            // Total_Num rows further.
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 6,  xs);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 8,  ys);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 10, xe);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 12, ye);

            // X 坐标
            ushort x = (ushort)Math.Round(Geometry.X);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 14, x);

            ByteArrayHelper.WriteByte(ref tc.TPFun, 16, 0xFE);
            // Y 坐标
            ushort y = (ushort)Math.Round(Geometry.Y + Geometry.Height);
            ByteArrayHelper.WriteUInt16(ref tc.TPFun, 17, y);
            ByteArrayHelper.WriteByte(ref tc.TPFun, 19, 0);

            // Bytes 20 to 31 are zeroed explicitly.
            for (int i = 0; i < 12; i++)
            {
                ByteArrayHelper.WriteByte(ref tc.TPFun, 20 + i, 0);
            }

            #endregion

            buildTools.TouchConfigBuilder.Add(tc);
        }

        /// <summary>
        /// Packs the item images into one icon group and registers a display variable that shows
        /// icon number VP at the widget position.
        /// </summary>
        private void GenerateMenuIcon(int pageId, FileBuildTools buildTools)
        {
            var imageBytes = Generator!
                .SetDropdownStyle(DropdownStyle.MenuItemStyle)
                .GetAllMenuItemImages()
                .Select(img => img.ImageBytes)
                .ToList();

            // The file id is read before AddGroupFile and written into the descriptor at byte 12.
            int fileId = buildTools.IconICLBuilder.FileId;
            buildTools.IconICLBuilder.AddGroupFile(imageBytes, out int startIconId);

            int offset = 0;
                      
            DisplayVariableInfo resultIcon = new DisplayVariableInfo
            {
                PageId = (ushort)pageId,
                Mode = 0x5A,
                Type = 0x00,
                SP = 0xFFFF,
                LenDsc = 10,
                VP = Attr.Extends.VP                
            };

            // 描述
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 0, (ushort)Geometry.X);
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 2, (ushort)Geometry.Y);
            // 库中的图标起始偏移
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 4, (ushort)offset);
            // 变量范围
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 6, (ushort)(offset + (uint)Attr.Extends.Total_Num - 1));

            // Icons are numbered consecutively from startIconId; five images starting at 40 give
            // first 40 and last 44. Each id is also recorded with its descriptor offset and a
            // 0xFFFF mask.
            ushort firstIconId = (ushort)startIconId;
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 8, firstIconId);
            resultIcon.IconIdRecords.Add(new IconIdRecord(8, 0xFFFF, firstIconId));
            ushort lastIconId = (ushort)(startIconId + imageBytes.Count - 1);
            ByteArrayHelper.WriteUInt16(ref resultIcon.Description, 10, lastIconId);
            resultIcon.IconIdRecords.Add(new IconIdRecord(10, 0xFFFF, lastIconId));
            
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 12, (byte)fileId);
            resultIcon.FileIdRecords.Add(new FileIdRecord(FileIdType.FontFileId, 12, 0x00FF, fileId));
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 13, 0x01);
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 14, (byte)0);
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 15, 0xFF);
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 16, 0xFF);

            int filterSet = 0;
            if (filterSet > 0x3F)
            {
                filterSet = 0x3F;
            }
            ByteArrayHelper.WriteByte(ref resultIcon.Description, 17, (byte)filterSet);
            
            buildTools.DisplayVariableBuilder.Add(resultIcon);
            
            // Writes the selected item as the initial content of the VP word.
            buildTools.VariableInitBuilder.WriteWORD(Attr.Extends.VP, Attr.Extends.Menu_Value);
        }
        
        /// <summary>
        /// Adds one touch entry per list row, each one widget height tall and offset one row
        /// further down, with TPCode set to the row index. With Y 100 and height 30, row 0 spans
        /// 130 to 160.
        /// </summary>
        private void GenerateBasicTouch(int pageId, int Pic_Next, FileBuildTools buildTools)
        {
            for (int i = 0; i < Attr.Extends.Total_Num; i++)
            {
                TouchCommand tc = new TouchCommand
                {
                    PageId = (ushort)pageId,
                    Xs = (ushort)Geometry.X,
                    Ys = (ushort)(Geometry.Y + (i + 1) * Geometry.Height),
                    Xe = (ushort)Geometry.Right,
                    Ye = (ushort)(Geometry.Bottom + (i + 1) * Geometry.Height),
                    NextPage = (ushort)(Pic_Next < 0 ? 0xFF00 : Pic_Next),
                    PicOn = (ushort)0xFF00,
                    TPCode = (ushort)i,
                    TPFun = new byte[0]
                };

                buildTools.TouchConfigBuilder.Add(tc);
            }
        }
        #endregion
    }
}
