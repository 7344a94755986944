/*
 * Shows a keyboard page as an interactive WPF control. Initial reads page JSON that names a
 * background image and a list of areas. It crops the keyboard face, per-key pressed images and
 * per-key icons out of that one image. The mouse handlers track a single pressed key and send its
 * key byte to the shared KeyboardInputController on release. OnRender draws the keyboard, any
 * pressed key, and the controller's current key buffer with a cursor. Initial must succeed before
 * anything is drawn or clickable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using DGUSIconLibrary;
using DGUSUtility.Json;
using GalroBex.Attribute;
using GalroBex.Widgets;
using VeldeZa.Tools;
using Newtonsoft.Json.Linq;

namespace GalroBex.Extra
{
    public class DKeyboardPreviewWidget : Control
    {
        private Rect _geometry;
        /// <summary>
        /// Setting Geometry triggers a redraw. Initial sets it to the keyboard area's size with
        /// origin (0,0), so the control's coordinates are relative to the keyboard area.
        /// </summary>
        public Rect Geometry
        {
            get { return _geometry; }
            private set { _geometry = value; InvalidateVisual(); }
        }
        /// <summary>
        /// These hold the raw type-4 key areas and type-5 icon areas. KeyInfos and IconMap are
        /// built from them, with KeyInfos in keyboard-relative coordinates and IconMap keyed by key
        /// byte.
        /// </summary>
        private List<DKeyboardAreaWidgetAttr> KeyAreas = new List<DKeyboardAreaWidgetAttr>();
        private List<KeyInfo> KeyInfos = new List<KeyInfo>();
        private List<DKeyboardAreaWidgetAttr> IconAreas = new List<DKeyboardAreaWidgetAttr>();
        private Dictionary<byte, IconInfo> IconMap = new Dictionary<byte, IconInfo>();
        private BitmapSource BackImage;

        /// <summary>
        /// The position of KeyboardArea is the origin subtracted from the key and input areas to
        /// place them in control coordinates.
        /// </summary>
        private DKeyboardAreaWidgetAttr KeyboardArea;
        private CroppedBitmap KeyboardImage;
        private DKeyboardAreaWidgetAttr ActiveArea;
        private CroppedBitmap ActiveImage;
        private DKeyboardAreaWidgetAttr InputArea;

        /// <summary>
        /// This is the controller instance returned by KeyboardInputController.GetInstance().
        /// Clicks push key bytes into it, and OnRender reads its keys, cursor Pos, Input_Type and
        /// Display_Mode.
        /// </summary>
        private KeyboardInputController InputKeys = KeyboardInputController.GetInstance();
        /// <summary>
        /// Rect is in control coordinates. ActiveBitmap stays null when the page has no type-2
        /// area, so a pressed key then draws nothing extra.
        /// </summary>
        public class KeyInfo
        {
            public Rect Rect;
            public byte Key;
            public CroppedBitmap ActiveBitmap;
            public bool Pressed; // Simulate key press state
        }
        // 图标信息
        public class IconInfo
        {
            public byte Key;
            public CroppedBitmap Bitmap;
        }
        /// <summary>
        /// Returns -1 in these cases: invalid JSON, no Background, an image of zero size, any
        /// exception while loading, or no type-1 area. It returns 0 on success.
        /// </summary>
        public int Initial(string pageData)
        {
            JsonHelper jh = new JsonHelper();
            jh.InitFromText(pageData);
            if (!jh.Valid)
            {
                return -1;
            }
            // Filter_Set is clamped to 0..63 so that it fits the byte passed to
            // IconLibrary.FilterBackground. For example, 70 becomes 63 and -5 becomes 0.
            int value_set = jh.Root.Value<int>("Filter_Set");
            if (value_set < 0)
            {
                value_set = 0;
            }
            else if (value_set > 63)
            {
                value_set = 63;
            }
            ushort filterSet = (ushort)value_set;

            try
            {
                string backgound = jh.Root.Value<string>("Background");
                if (string.IsNullOrEmpty(backgound))
                {
                    return -1;
                }
                BitmapImage image = new BitmapImage(new Uri(DWidgetFactory.ProjectDir + $"\\Images\\{backgound}", UriKind.RelativeOrAbsolute));
                if (image.Width <= 0 || image.Height <= 0)
                {
                    BackImage = null;
                    return -1;
                }
                // A value of 0 uses the loaded image as is. Any other value draws every crop from
                // the filtered copy.
                if (filterSet == 0)
                {
                    BackImage = image;
                }
                else
                {
                    BackImage = IconLibrary.FilterBackground(image, (byte)filterSet);
                }

            }
            catch (Exception)
            {
                BackImage = null;
                return -1;
            }
            // Widgets are sorted by Extends.Type and any other type is ignored. For types 1 to 3 a
            // later entry replaces an earlier one, while types 4 and 5 accumulate.
            JArray widgets = (JArray)jh.Root["Widgets"];
            foreach (JToken info in widgets)
            {
                DKeyboardAreaWidgetAttr attr = Newtonsoft.Json.JsonConvert.DeserializeObject<DKeyboardAreaWidgetAttr>(((JObject)info).ToString());
                if (attr.Extends.Type == 1)
                {   // 键盘背景
                    KeyboardArea = attr;
                }
                else if (attr.Extends.Type == 2)
                { // 按键激活背景
                    ActiveArea = attr;
                }
                else if (attr.Extends.Type == 3)
                {// 字符显示区域
                    InputArea = attr;
                }
                else if (attr.Extends.Type == 4)
                {   // 按键位置信息
                    KeyAreas.Add(attr);
                }
                else if (attr.Extends.Type == 5)
                {   // 图标
                    IconAreas.Add(attr);
                }
            }
            if (KeyboardArea == null)
            {
                return -1;
            }
            // The keyboard face is cropped from the background at the area's position. The casts
            // to int drop fractional coordinates.
            Int32Rect rect = new Int32Rect((int)KeyboardArea.Base.X, (int)KeyboardArea.Base.Y, (int)KeyboardArea.Base.W, (int)KeyboardArea.Base.H);
            KeyboardImage = new CroppedBitmap(BackImage, rect);
            Geometry = new System.Windows.Rect(0, 0, rect.Width, rect.Height);
            // 按键信息
            foreach (DKeyboardAreaWidgetAttr attr in KeyAreas)
            {
                // The key rectangle is made relative to the keyboard. For example, a keyboard at
                // (100,50) and a key at (130,70,40,30) give a Rect of (30,20,40,30).
                KeyInfo info = new KeyInfo()
                {
                    Rect = new Rect(attr.Base.X - KeyboardArea.Base.X, attr.Base.Y - KeyboardArea.Base.Y, attr.Base.W, attr.Base.H),
                    Key = attr.Extends.Key,
                    Pressed = false
                };
                if (ActiveArea != null)
                { // 按键被激活后的背景
                    // The pressed image takes the key's offset inside the keyboard, applied from
                    // the active area's origin. Continuing the example, an active area at (400,50)
                    // crops (430,70,40,30). This assumes the active background has the same layout
                    // as the keyboard.
                    Int32Rect act_rect = new Int32Rect((int)(ActiveArea.Base.X + info.Rect.X), (int)(ActiveArea.Base.Y + info.Rect.Y), (int)info.Rect.Width, (int)info.Rect.Height);
                    info.ActiveBitmap = new CroppedBitmap(BackImage, act_rect);
                }
                KeyInfos.Add(info);
            }
            foreach (DKeyboardAreaWidgetAttr attr in IconAreas)
            {
                // Only the first icon area for each key byte is kept, and later duplicates are
                // skipped.
                if (IconMap.ContainsKey(attr.Extends.Key))
                {
                    continue;
                }
                IconInfo info = new IconInfo() { Key = attr.Extends.Key };
                Int32Rect icon_rect = new Int32Rect((int)attr.Base.X, (int)attr.Base.Y, (int)attr.Base.W, (int)attr.Base.H);
                info.Bitmap = new CroppedBitmap(BackImage, icon_rect);
                IconMap.Add(info.Key, info);
            }
            return 0;
        }
        /// <summary>
        /// Marks the first key whose rectangle contains the click. The loop stops there, so at most
        /// one key becomes pressed per click.
        /// </summary>
        protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
        {
            base.OnMouseLeftButtonDown(e);
            foreach (KeyInfo key in KeyInfos)
            {
                if (key.Rect.Contains(e.GetPosition(this)))
                {
                    key.Pressed = true;
                    InvalidateVisual();
                    break;
                }
            }
        }
        /// <summary>
        /// Dragging the pointer off a pressed key releases it without input. The redraw only
        /// happens if some key changed.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e)
        {
            base.OnMouseMove(e);
            bool visual = false;
            foreach (KeyInfo key in KeyInfos)
            {
                if (key.Pressed && !key.Rect.Contains(e.GetPosition(this)))
                {
                    key.Pressed = false;
                    visual = true;
                }
            }
            if (visual)
            {
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Each pressed key is cleared. A key byte is sent only if the pointer is still inside that
        /// key, so a key already released in OnMouseMove sends nothing.
        /// </summary>
        protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
        {
            base.OnMouseUp(e);
            bool visual = false;
            foreach (KeyInfo key in KeyInfos)
            {
                if (key.Pressed)
                {
                    key.Pressed = false;
                    visual = true;
                    if (key.Rect.Contains(e.GetPosition(this)))
                    {
                        InputKeys.InputKey(key.Key);
                    }
                }
            }
            if (visual)
            {
                InvalidateVisual();
            }
        }
        /// <summary>
        /// Draw order is keyboard face, then the pressed-key overlays, then the input text, so the
        /// text stays on top.
        /// </summary>
        protected override void OnRender(DrawingContext dc)
        {
            if (KeyboardImage == null)
            {
                return;
            }
            dc.DrawImage(KeyboardImage, new Rect(0, 0, KeyboardImage.PixelWidth, KeyboardImage.PixelHeight));
            foreach (KeyInfo key in KeyInfos)
            {
                if (key.Pressed)
                {
                    if (key.ActiveBitmap != null)
                    {
                        dc.DrawImage(key.ActiveBitmap, key.Rect);
                    }
                }
            }

            if (InputArea != null)
            {
                // The input area is moved into control coordinates the same way as the keys.
                Rect rect = new Rect(InputArea.Base.X - KeyboardArea.Base.X, InputArea.Base.Y - KeyboardArea.Base.Y, 
                                       InputArea.Base.W, InputArea.Base.H);
                List<byte> curkeys = InputKeys.GetKeys();
                int cur_pos = InputKeys.Pos;
                if(cur_pos > curkeys.Count)
                {
                    cur_pos = curkeys.Count;
                }
                // The cursor position is clamped to the buffer length, then 0xFF is inserted there
                // as a cursor marker. For example, keys [5,7] with Pos 1 become [5,0xFF,7].
                curkeys.Insert(cur_pos, 0xFF);
                // Masked display, with an asterisk per key, applies only when Input_Type is 0 and
                // Display_Mode is 1.
                bool mask_input = (InputKeys.Input_Type == 0 && InputKeys.Display_Mode == 1);
                // Each asterisk advances by the pixel width of the first icon the map enumerates,
                // or by 20 when no icon exists.
                double mask_character_width = 20f;
                if (mask_input && IconMap.Count > 0)
                {
                    IconInfo icon = IconMap.Values.FirstOrDefault();
                    if (icon != null)
                    {
                        mask_character_width = icon.Bitmap.PixelWidth;
                    }
                }
                // A Key of 0 on the input area means left-aligned drawing from the area's left
                // edge. In both alignments the cursor is a 2-pixel black bar. Unmasked keys with
                // no icon are skipped and take no width.
                if (InputArea.Extends.Key == 0)
                { // 光标在左侧
                    double x = rect.X;
                    foreach (byte key in curkeys)
                    {
                        if (key == 0xFF)
                        { //光标
                            Rect cur_rect = new Rect(x, rect.Y, 2f, rect.Height);
                            dc.DrawRectangle(Brushes.Black, null, cur_rect);
                            x += 2f;
                        }
                        else if (mask_input)
                        {
                            // 使用星号代替显示
                            FormattedText ft = new FormattedText(
                                "*",
                                System.Globalization.CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                rect.Height * 0.7,
                                Brushes.Black,
                                VisualTreeHelper.GetDpi(this).PixelsPerDip);
                            // The asterisk, sized at 70% of the area height, is centred vertically
                            // in the area.
                            double y = rect.Y + (rect.Height - ft.Height) / 2;
                            dc.DrawText(ft, new Point(x, y));
                            x += mask_character_width;
                        }
                        else if (IconMap.ContainsKey(key))
                        { // 显示图标
                            IconInfo icon = IconMap[key];
                            Rect icon_rect = new Rect(x, rect.Y, icon.Bitmap.PixelWidth, icon.Bitmap.PixelHeight);
                            dc.DrawImage(icon.Bitmap, icon_rect);
                            x += icon.Bitmap.PixelWidth;
                        }
                    }
                }
                else
                {
                    // Right alignment first sums the width each item will take, using the same
                    // rules as drawing, so the line ends at the area's right edge.
                    double total_width = 0;
                    // 计算总宽度
                    foreach (byte key in curkeys)
                    {
                        if (key == 0xFF)
                        {
                            total_width += 2f;
                        }
                        else if(mask_input)
                        {
                            total_width += mask_character_width;
                        }
                        else if (IconMap.ContainsKey(key))
                        {
                            total_width += IconMap[key].Bitmap.PixelWidth;
                        }
                    }
                    // 显示右侧
                    double x = rect.X + rect.Width - total_width;
                    // For example, an area at X=10 with width 200 holding two 16-pixel icons plus
                    // the cursor has a total width of 34. Drawing then starts at x = 10 + 200 - 34
                    // = 176.
                    foreach (byte key in curkeys)
                    {
                        if (key == 0xFF)
                        {
                            Rect cur_rect = new Rect(x, rect.Y, 2f, rect.Height);
                            dc.DrawRectangle(Brushes.Black, null, cur_rect);
                            x += 2f;
                        }
                        else if(mask_input)
                        {
                            // 使用星号代替显示
                            FormattedText ft = new FormattedText(
                                "*",
                                System.Globalization.CultureInfo.CurrentCulture,
                                FlowDirection.LeftToRight,
                                new Typeface("Segoe UI"),
                                rect.Height * 0.7,
                                Brushes.Black,
                                VisualTreeHelper.GetDpi(this).PixelsPerDip);
                            // This uses the same vertical centring as the left-aligned branch.
                            double y = rect.Y + (rect.Height - ft.Height) / 2;
                            dc.DrawText(ft, new Point(x, y));
                            x += mask_character_width;
                        }
                        else if (IconMap.ContainsKey(key))
                        { // 显示图标
                            IconInfo icon = IconMap[key];
                            Rect icon_rect = new Rect(x, rect.Y, icon.Bitmap.PixelWidth, icon.Bitmap.PixelHeight);
                            dc.DrawImage(icon.Bitmap, icon_rect);
                            x += icon.Bitmap.PixelWidth;
                        }
                    }
                }
            }
        }
    }
}
