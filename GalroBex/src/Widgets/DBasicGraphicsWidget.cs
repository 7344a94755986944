/*
 * Renders an edit-mode preview of drawing commands held in device memory at the widget's VP
 * address, and emits the widget's display-variable record at build time. Initial deserializes the
 * JSON settings into Attr. Each edit-mode render then reads a big-endian header at VP, picks a
 * drawing routine by command type, and that routine reads the whole command block again, converts
 * RGB565 colours and shifts page coordinates by the widget's top-left. A write inside the widget's
 * 8-word address range invalidates the visual, which starts a new pass. Fill and XOR commands
 * sample a rendered snapshot of the parent or window, and icon commands load an icon library file
 * from the project folder.
 */
#pragma warning disable CS8602

using VeldeZa.Tools;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Linq;
using GalroBex.Attribute;
using DGUSUtility.Tools;
using DGUSUtility.Common;

namespace GalroBex.Widgets {
  /// <summary>
  /// Display-class widget whose render and build paths read Attr.Extends directly, so Initial must
  /// have succeeded before OnRender or Generate run.
  /// </summary>
  public class DBasicGraphicsWidget : DWidget {
    public static readonly string s_widname = "BasicGraphics";
    /// <summary>
    /// Deserialized widget settings; null until Initial succeeds.
    /// </summary>
    private DBasicGraphicsWidgetAttr? Attr;
    /// <summary>
    /// Command type read by the last DrawGraphicsPreview pass. OnRender checks it before the next
    /// read, so the clip decision for a pass follows the type stored by the previous pass; the
    /// initial 0 means the first pass is clipped.
    /// </summary>
    private ushort GraphicsType = 0;

    // 辅助结构体
    private struct XRange {
      public int Start { get; }
      public int End { get; }
      public XRange(int start, int end) { Start = start; End = end; }
    }

    /// <summary>
    /// Returns null instead of a half-built widget when Initial reports a failure (non-zero).
    /// </summary>
    public static DWidget? Create(string type, JObject jsonObject) {
      var dw = new DBasicGraphicsWidget(type, jsonObject);
      if (dw.Initial() != 0) {
        return null;
      }
      return dw;
    }

    /// <summary>
    /// Only sets the classification; the settings are parsed later by Initial.
    /// </summary>
    public DBasicGraphicsWidget(string type, JObject? jsonObj) : base(type, jsonObj) {
      Classification = DWidgetClassification.Display;
    }

    /// <summary>
    /// Any exception, from deserialization or from passing Attr.Base and Attr.Extends.ND to the
    /// base Initial, is turned into -1. Create uses that value to discard the widget.
    /// </summary>
    public override int Initial() {
      try {
        Attr = JsonConvert.DeserializeObject<DBasicGraphicsWidgetAttr>(JsonObject.ToString());
        Initial(Attr.Base, Attr.Extends.ND);
        return 0;
      }
      catch (Exception) {
        return -1;
      }
    }

    /// <summary>
    /// Edit mode is EditMode_Type 1 (default 0). In any other mode only the default mask is drawn
    /// and device memory is not read.
    /// </summary>
    protected override void OnRender(DrawingContext dc) {
      int editModeType = GlobalParameters.GetIntParam(GlobalParamType.EditMode_Type, 0);
      if (editModeType == 1) {
        // Types 6 (cut-and-paste) and 7 (icon) are drawn without the clip, so their images can
        // extend past the widget's frame.
        bool skipClip = (this.GraphicsType == 6 || this.GraphicsType == 7);
        if (!skipClip) {
          // The clip starts one unit in from the top-left and its size is cast to ushort, so the
          // outer edge stays clear. For a 100×50 widget the clip is Rect(1,1,99,49).
          dc.PushClip(new RectangleGeometry(new Rect(1, 1, (ushort)Geometry.Width - 1, (ushort)Geometry.Height - 1)));
        }
        DrawGraphicsPreview(dc);
        if (!skipClip) {
          // Pop pairs with the PushClip above; both use the same skipClip test, so the push/pop
          // count always matches.
          dc.Pop();
        }
      } else {
        DrawDefaultMask(dc);
      }
    }

    /// <summary>
    /// Draws nothing and returns 0.
    /// </summary>
    public override int DrawBackground(DrawingContext dc) {
      return 0;
    }

    /// <summary>
    /// Dispatcher for the preview. It reads only enough header to pick a routine, and each routine
    /// rereads and checks the full block itself.
    /// </summary>
    private void DrawGraphicsPreview(DrawingContext dc) {
      if (AddressController == null) {
        return;
      }

      // Without a controller or with fewer than 4 bytes back, nothing is drawn and GraphicsType
      // keeps its previous value.
      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) {
        return;
      }

      // Only the low byte of the first big-endian word is taken as the command type. For icons,
      // the high byte of that word carries the icon library id instead.
      this.GraphicsType = headerData[1];

      // Screen size falls back to 800×480 when the parameters are not set.
      int screenWidth = GlobalParameters.GetIntParam(GlobalParamType.Screen_Width, 800);
      int screenHeight = GlobalParameters.GetIntParam(GlobalParamType.Screen_Height, 480);

      var virtualDrawArea = new Rect(0, 0, (ushort)screenWidth, (ushort)screenHeight);
      Pen drawingPen = CreateDrawingPen();

      // Values 0, 11, 12, 15, 16 and anything above 18 draw nothing.
      switch (this.GraphicsType) {
        case 1: // 绘点
          DrawPointPreview(dc, virtualDrawArea, drawingPen);
          break;
        case 2: // 绘线
          DrawPolylinePreview(dc, virtualDrawArea, drawingPen);
          break;
        case 3: // 绘矩形
          DrawRectanglePreview(dc, virtualDrawArea, drawingPen, false);
          break;
        case 4: // 绘填充矩形
          DrawRectanglePreview(dc, virtualDrawArea, drawingPen, true);
          break;
        case 5: // 绘圆
          DrawCirclePreview(dc, virtualDrawArea, drawingPen);
          break;
        case 6: // 剪切贴图
          DrawImageCutPastePreview(dc, virtualDrawArea);
          break;
        case 7: // 绘ICON
          DrawIconPreview(dc, virtualDrawArea);
          break;
        case 8: // 区域填充
          DrawFillAreaPreview(dc, virtualDrawArea);
          break;
        case 9: // 绘频谱波形
          DrawSpectrumPreview(dc, virtualDrawArea, drawingPen);
          break;
        case 10: // 绘线s
          DrawLinePreview(dc, virtualDrawArea, drawingPen);
          break;
        case 13: // 矩形区域内异或
          DrawRectangleXorPreview(dc, virtualDrawArea);
          break;
        case 14: // 绘点阵图(2色)
          DrawBitmap2ColorPreview(dc, virtualDrawArea);
          break;
        case 17: // 绘圆(未填充)
          DrawEllipsePreview(dc, virtualDrawArea, drawingPen);
          break;
        case 18: // 绘点阵图(4色)
          DrawBitmap4ColorPreview(dc, virtualDrawArea);
          break;
        case 11: // Video
        case 12: // PopPngAni
        case 15: // RectSlip
        case 16: // RectZoom
          break;
      }
    }

    /// <summary>
    /// Black, 1 unit thick. The dashed variant uses Format1–Format4 as a dash/gap array with offset
    /// 0. WPF scales dash lengths by pen thickness, so with thickness 1 they are direct lengths.
    /// </summary>
    private Pen CreateDrawingPen() {
      var color = Colors.Black;
      double thickness = 1;

      if (Attr.Extends.Dashed_Line_En != 0) {
        double[] dashValues = new double[] {
                    Attr.Extends.Format1,
                    Attr.Extends.Format2,
                    Attr.Extends.Format3,
                    Attr.Extends.Format4
                };

        return new Pen(new SolidColorBrush(color), thickness) {
          DashStyle = new DashStyle(dashValues, 0)
        };
      }

      return new Pen(new SolidColorBrush(color), thickness);
    }

    /// <summary>
    /// Command block: word 0 is the type, word 1 the count, then count records of 6 bytes (x, y,
    /// RGB565 colour), all big-endian.
    /// </summary>
    private void DrawPointPreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)((headerData[0] << 8) | headerData[1]);
      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);

      // The full 16-bit type must be exactly 1, so a non-zero high byte stops the drawing here
      // even though the dispatcher only looked at the low byte.
      if (type != 1 || count == 0) return;

      // For count 2 this is 4 + 12 + 2 = 18 bytes. A shorter read drops the whole command, not
      // just the tail.
      int fullDataLength = 4 + (count * 6) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      for (int i = 0; i < count; i++) {
        if (offset + 6 > fullData.Length) break;

        ushort x = (ushort)((fullData[offset] << 8) | fullData[offset + 1]);
        ushort y = (ushort)((fullData[offset + 2] << 8) | fullData[offset + 3]);
        ushort color = (ushort)((fullData[offset + 4] << 8) | fullData[offset + 5]);

        var drawingColor = ConvertRGB565ToColor(color);
        // Coordinates are page-absolute, so the widget's top-left is subtracted. A point at
        // (120,80) in a widget at (100,50) lands at (20,30).
        var point = new Point(x - Geometry.X, y - Geometry.Y);
        // Each point is a filled circle of radius 1 with no outline.
        dc.DrawEllipse(new SolidColorBrush(drawingColor), null, point, 1, 1);

        offset += 6;
      }
    }

    /// <summary>
    /// Header is 6 bytes: type, segment count, and one RGB565 colour shared by every segment.
    /// </summary>
    private void DrawPolylinePreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;
      var headerData = AddressController.ReadArray(Attr.Extends.VP, 6);
      if (headerData == null || headerData.Length < 6) return;

      ushort type = (ushort)((headerData[0] << 8) | headerData[1]);
      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);
      ushort colorRGB = (ushort)((headerData[4] << 8) | headerData[5]);

      if (type != 2 || count == 0) return;

      // Count segments need count+1 vertices of 4 bytes each. For count 3 that is 6 + 16 + 2 = 24
      // bytes.
      int fullDataLength = 6 + ((count + 1) * 4) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      var drawingColor = ConvertRGB565ToColor(colorRGB);
      var polylinePen = new Pen(new SolidColorBrush(drawingColor), 1);

      int offset = 6;
      var points = new List<Point>();
      // The inclusive bound reads the extra vertex that closes the last segment.
      for (int i = 0; i <= count; i++) {
        if (offset + 4 > fullData.Length) break;
        ushort x = (ushort)((fullData[offset] << 8) | fullData[offset + 1]);
        ushort y = (ushort)((fullData[offset + 2] << 8) | fullData[offset + 3]);
        points.Add(new Point(x - Geometry.X, y - Geometry.Y));
        offset += 4;
      }

      // Consecutive vertices are joined; the last vertex is not joined back to the first.
      for (int i = 0; i < points.Count - 1; i++) {
        dc.DrawLine(polylinePen, points[i], points[i + 1]);
      }
    }

    /// <summary>
    /// Serves both type 3 (outline) and type 4 (filled); the filled flag comes from the dispatcher,
    /// not from the type read here.
    /// </summary>
    private void DrawRectanglePreview(DrawingContext dc, Rect drawArea, Pen pen, bool filled) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)((headerData[0] << 8) | headerData[1]);
      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);

      if ((type != 3 && type != 4) || count == 0) return;

      // Each record is 10 bytes: x1, y1, x2, y2, colour.
      int fullDataLength = 4 + (count * 10) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      for (int i = 0; i < count; i++) {
        if (offset + 10 > fullData.Length) break;

        ushort x1 = (ushort)((fullData[offset] << 8) | fullData[offset + 1]);
        ushort y1 = (ushort)((fullData[offset + 2] << 8) | fullData[offset + 3]);
        ushort x2 = (ushort)((fullData[offset + 4] << 8) | fullData[offset + 5]);
        ushort y2 = (ushort)((fullData[offset + 6] << 8) | fullData[offset + 7]);
        ushort color = (ushort)((fullData[offset + 8] << 8) | fullData[offset + 9]);

        var drawingColor = ConvertRGB565ToColor(color);
        var rectPen = new Pen(new SolidColorBrush(drawingColor), 1);

        double rectX1 = x1 - Geometry.X;
        double rectY1 = y1 - Geometry.Y;
        double rectX2 = x2 - Geometry.X;
        double rectY2 = y2 - Geometry.Y;

        // Corners may come in any order. (50,40)-(10,20) becomes Rect(10,20,40,20) after the
        // offset.
        var rect = new Rect(
            Math.Min(rectX1, rectX2),
            Math.Min(rectY1, rectY2),
            Math.Abs(rectX2 - rectX1),
            Math.Abs(rectY2 - rectY1)
        );

        // A filled rectangle uses the same colour for fill and outline.
        if (filled) {
          dc.DrawRectangle(new SolidColorBrush(drawingColor), rectPen, rect);
        } else {
          dc.DrawRectangle(null, rectPen, rect);
        }

        offset += 10;
      }
    }

    /// <summary>
    /// Records are 8 bytes: centre x, centre y, radius, colour; only outlines are drawn.
    /// </summary>
    private void DrawCirclePreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)((headerData[0] << 8) | headerData[1]);
      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);

      if (type != 5 || count == 0) return;

      int fullDataLength = 4 + (count * 8) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      for (int i = 0; i < count; i++) {
        if (offset + 8 > fullData.Length) break;

        ushort centerX = (ushort)((fullData[offset] << 8) | fullData[offset + 1]);
        ushort centerY = (ushort)((fullData[offset + 2] << 8) | fullData[offset + 3]);
        ushort radius = (ushort)((fullData[offset + 4] << 8) | fullData[offset + 5]);
        ushort color = (ushort)((fullData[offset + 6] << 8) | fullData[offset + 7]);

        var drawingColor = ConvertRGB565ToColor(color);
        var circlePen = new Pen(new SolidColorBrush(drawingColor), 1);

        double centerXDisplay = centerX - Geometry.X;
        double centerYDisplay = centerY - Geometry.Y;

        // A radius of 0 is skipped, so it draws nothing rather than a dot.
        if (radius >= 1) {
          dc.DrawEllipse(null, circlePen, new Point(centerXDisplay, centerYDisplay), radius, radius);
        }

        offset += 8;
      }
    }

    /// <summary>
    /// Copies a rectangle from a captured page image to a destination in the widget. Only the count
    /// is read from the header.
    /// </summary>
    private void DrawImageCutPastePreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);
      if (count == 0) return;

      // Each record is 14 bytes: source id, two source corners, destination top-left.
      int fullDataLength = 4 + (count * 14) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      for (int i = 0; i < count; i++) {
        if (offset + 16 > fullData.Length) break;

        // The first word is passed as the first argument to PageSnapshot.CaptureRegion. The
        // post-increments consume the record's bytes in order.
        ushort iconId = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        ushort sx1 = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        ushort sy1 = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        ushort sx2 = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        ushort sy2 = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        double dx = (ushort)((fullData[offset++] << 8) | fullData[offset++]);
        double dy = (ushort)((fullData[offset++] << 8) | fullData[offset++]);

        // Source size comes from the absolute corner differences, so corner order does not matter.
        // (30,10)-(10,40) gives 20×30 taken from (10,10).
        ushort width = (ushort)Math.Abs(sx2 - sx1);
        ushort height = (ushort)Math.Abs(sy2 - sy1);

        dx = dx - Geometry.X;
        dy = dy - Geometry.Y;

        BitmapSource? image = null;
        try {
          // Freezing the captured image when possible makes it immutable before it is drawn.
          image = PageSnapshot.CaptureRegion(iconId, new Int32Rect((int)Math.Min(sx1, sx2), (int)Math.Min(sy1, sy2), width, height));
          if (image != null && image.CanFreeze) {
            image.Freeze();
          }
        }
        catch (Exception) {
          // A failed capture skips only this record; offset has already moved past it.
          continue;
        }

        if (image != null) {
          // The copy is drawn at its source pixel size with no scaling.
          var destRect = new Rect(dx, dy, width, height);
          dc.DrawImage(image, destRect);
        }
      }
    }

    /// <summary>
    /// Draws icons from an .icl library. The header's high byte selects the library and the low
    /// byte must be 7.
    /// </summary>
    private void DrawIconPreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort param1param2 = (ushort)((headerData[0] << 8) | headerData[1]);
      // For a first word of 0x0307 the library id is 3 and the low byte 7 passes the check; 0x0308
      // stops here.
      ushort iclId = (ushort)(param1param2 >> 8);
      if ((ushort)(param1param2 & 0xFF) != 7) return;

      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);
      if (count == 0) return;

      // Each record is 6 bytes: x, y, icon id.
      int fullDataLength = 4 + (count * 6) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      string projectPath = GlobalParameters.GetParam(GlobalParamType.Current_Project_Path, "");
      // Without a current project path there is no folder to search, so nothing is drawn.
      if (string.IsNullOrEmpty(projectPath)) return;

      string dwinSetPath = System.IO.Path.Combine(projectPath, "FENTAVIO_SET");
      if (!System.IO.Directory.Exists(dwinSetPath)) return;

      // The library is looked up as "<id>_*.icl" in the project's FENTAVIO_SET folder. Only the first
      // match is used.
      string pattern = $"{iclId}_*.icl";
      var iclFiles = System.IO.Directory.GetFiles(dwinSetPath, pattern);
      if (iclFiles.Length == 0) return;

      string iclFileName = iclFiles[0];
      var iclParser = new IclFileParser();
      iclParser.FileName = iclFileName;

      // Icons are unpacked under the system temp folder in DGUS_Icons/<library file name without
      // extension>, so each library gets its own folder. The library is parsed again on every
      // preview pass.
      string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "DGUS_Icons",
          System.IO.Path.GetFileNameWithoutExtension(iclFileName));

      // A non-zero result from Parse is treated as failure and no icon is drawn.
      if (iclParser.Parse(tempDir) != 0) return;

      for (int i = 0; i < count; i++) {
        if (offset + 6 > fullData.Length) break;

        // Positions are read as signed 16-bit, so 0xFFF6 becomes -10 and the icon starts left of
        // or above the page origin.
        short x = (short)((fullData[offset++] << 8) | fullData[offset++]);
        short y = (short)((fullData[offset++] << 8) | fullData[offset++]);
        ushort iconId = (ushort)((fullData[offset++] << 8) | fullData[offset++]);

        double drawX = x - Geometry.X;
        double drawY = y - Geometry.Y;

        // The first parsed icon with a matching id is used; an id missing from the library is
        // skipped silently.
        var iconInfo = iclParser.Icons.FirstOrDefault(icon => icon.IconId == iconId);
        if (iconInfo != null) {
          try {
            BitmapImage bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.UriSource = new Uri(iconInfo.IconPath, UriKind.Absolute);
            // OnLoad decodes the whole file during EndInit, and Freeze makes the image immutable
            // before it is filtered.
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
            bitmapImage.EndInit();
            bitmapImage.Freeze();

            // The loaded image is filtered with a fixed 0b11111 argument before drawing, and the
            // result is drawn at its own pixel size.
            var filted = BitmapUtility.BackgroundFiltering(bitmapImage, 0b11111);
            dc.DrawImage(filted, new Rect(drawX, drawY, filted.PixelWidth, filted.PixelHeight));
          }
          catch (Exception ex) {
            // A failed icon is logged and the loop continues with the next icon.
            System.Diagnostics.Debug.WriteLine("加载图标失败: " + ex.Message);
          }
        }
      }
    }

    /// <summary>
    /// Flood fill from seed points. The fill region is found on a rendered snapshot of the parent
    /// and drawn as coloured strips.
    /// </summary>
    private void DrawFillAreaPreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)((headerData[0] << 8) | headerData[1]);
      ushort count = (ushort)((headerData[2] << 8) | headerData[3]);

      if (type != 8 || count == 0) return;

      // Each record is 8 bytes: seed x, seed y, colour, and two more bytes that are not read here.
      int fullDataLength = 4 + (count * 8) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      int screenWidth = GlobalParameters.GetIntParam(DGUSUtility.Common.GlobalParamType.Screen_Width, 800);
      int screenHeight = GlobalParameters.GetIntParam(DGUSUtility.Common.GlobalParamType.Screen_Height, 480);

      // The snapshot is taken once for all seeds, so a later fill sees the page without earlier
      // fills. Nothing is drawn if the capture fails.
      var pageBitmap = CaptureFullPageBitmap(screenWidth, screenHeight);
      if (pageBitmap == null) return;

      for (int i = 0; i < count; i++) {
        if (offset + 8 > fullData.Length) break;

        ushort seedX = (ushort)((fullData[offset] << 8) | fullData[offset + 1]);
        ushort seedY = (ushort)((fullData[offset + 2] << 8) | fullData[offset + 3]);
        ushort colorRGB = (ushort)((fullData[offset + 4] << 8) | fullData[offset + 5]);

        var fillColor = ConvertRGB565ToColor(colorRGB);
        ApplyOptimizedFloodFill(dc, pageBitmap, seedX, seedY, fillColor);

        offset += 8;
      }
    }

    /// <summary>
    /// Finds the connected region around one seed and draws it clipped to the widget.
    /// </summary>
    private void ApplyOptimizedFloodFill(DrawingContext dc, BitmapSource pageBitmap, int seedX, int seedY, Color fillColor) {
      if (pageBitmap == null) return;

      // Seeds are page coordinates and must lie inside the snapshot; seeds outside it are ignored.
      if (seedX < 0 || seedX >= pageBitmap.PixelWidth || seedY < 0 || seedY >= pageBitmap.PixelHeight) return;

      Color targetColor = GetPixelColor(pageBitmap, seedX, seedY);
      // If the seed pixel is already within 10 per channel of the fill colour, nothing is drawn.
      if (ColorsSimilar(targetColor, fillColor, 10)) return;

      // The buffer is width × height × 4 with a stride of width × 4, matching the Pbgra32
      // snapshot, so each pixel is B, G, R, A.
      byte[] pixelData = new byte[pageBitmap.PixelWidth * pageBitmap.PixelHeight * 4];
      pageBitmap.CopyPixels(pixelData, pageBitmap.PixelWidth * 4, 0);

      // Neighbour matching uses a wider tolerance of 30 than the early check above.
      var fillPoints = OptimizedFloodFill(pixelData, pageBitmap.PixelWidth, pageBitmap.PixelHeight,
          seedX, seedY, targetColor, fillColor, 30);

      var geometryGroup = new GeometryGroup();
      // Pixels are grouped by row, sorted by x and merged into runs, so a 200-pixel-wide row
      // becomes one rectangle instead of 200.
      var groupedPoints = fillPoints.GroupBy(p => (int)p.Y)
          .Select(g => new {
            Y = g.Key,
            XRanges = MergeXRanges(g.Select(p => (int)p.X).OrderBy(x => x).ToList())
          })
          .ToList();

      foreach (var group in groupedPoints) {
        foreach (var range in group.XRanges) {
          double displayX = range.Start - Geometry.X;
          double displayY = group.Y - Geometry.Y;
          double displayWidth = range.End - range.Start + 1;

          // Only runs that lie wholly inside the widget are kept. A run crossing the left or right
          // edge is dropped, not trimmed.
          if (displayX >= 0 && displayX + displayWidth <= Geometry.Width) {
            if (displayY >= 0 && displayY < Geometry.Height) {
              geometryGroup.Children.Add(new RectangleGeometry(new Rect(displayX, displayY, displayWidth, 1)));
            }
          }
        }
      }

      // Freezing the finished geometry before one DrawGeometry call draws every strip with a
      // single brush.
      geometryGroup.Freeze();
      dc.DrawGeometry(new SolidColorBrush(fillColor), null, geometryGroup);
    }

    /// <summary>
    /// Breadth-first search over 4-connected neighbours (up, right, down, left). Each pixel is
    /// enqueued at most once because it is marked visited when enqueued, not when dequeued.
    /// </summary>
    private List<Point> OptimizedFloodFill(byte[] pixelData, int width, int height,
        int seedX, int seedY, Color targetColor, Color fillColor, int tolerance) {

      var points = new List<Point>();
      var visited = new bool[width, height];
      var queue = new Queue<Point>();

      queue.Enqueue(new Point(seedX, seedY));
      // The seed is always part of the result, whatever its colour.
      visited[seedX, seedY] = true;

      int[] dx = { 0, 1, 0, -1 };
      int[] dy = { -1, 0, 1, 0 };

      while (queue.Count > 0) {
        var p = queue.Dequeue();
        int x = (int)p.X;
        int y = (int)p.Y;

        points.Add(p);

        for (int i = 0; i < 4; i++) {
          int nextX = x + dx[i];
          int nextY = y + dy[i];

          if (nextX >= 0 && nextX < width && nextY >= 0 && nextY < height && !visited[nextX, nextY]) {
            Color nextColor = GetPixelColorFromData(pixelData, width, nextX, nextY);

            // A neighbour joins if it is close to either the seed colour or the fill colour, so
            // pixels already near the fill colour are crossed too.
            if (ColorsSimilar(nextColor, targetColor, tolerance) ||
                ColorsSimilar(nextColor, fillColor, tolerance)) {
              visited[nextX, nextY] = true;
              queue.Enqueue(new Point(nextX, nextY));
            }
          }
        }
      }

      return points;
    }

    /// <summary>
    /// Reads one pixel from a BGRA buffer. At width 800, (10,2) gives index (1600 + 10) × 4 = 6440;
    /// an index past the end returns Transparent.
    /// </summary>
    private Color GetPixelColorFromData(byte[] pixelData, int width, int x, int y) {
      int index = (y * width + x) * 4;
      if (index + 3 >= pixelData.Length) return Colors.Transparent;
      byte b = pixelData[index];
      byte g = pixelData[index + 1];
      byte r = pixelData[index + 2];
      return Color.FromArgb(pixelData[index + 3], r, g, b);
    }

    /// <summary>
    /// Expects sorted x values. [3,4,5,8,9] gives (3,5) and (8,9), and an empty list gives no runs.
    /// </summary>
    private List<XRange> MergeXRanges(List<int> xValues) {
      if (xValues.Count == 0) return new List<XRange>();

      var ranges = new List<XRange>();
      int start = xValues[0];
      int end = xValues[0];

      for (int i = 1; i < xValues.Count; i++) {
        if (xValues[i] == end + 1) {
          end = xValues[i];
        } else {
          ranges.Add(new XRange(start, end));
          start = xValues[i];
          end = xValues[i];
        }
      }
      ranges.Add(new XRange(start, end));

      return ranges;
    }

    /// <summary>
    /// Paints the parent visual through a VisualBrush onto a screen-sized surface, so pixel (x,y)
    /// of the result is page coordinate (x,y). Any failure returns null.
    /// </summary>
    private BitmapSource? CaptureFullPageBitmap(int width, int height) {
      try {
        var visualBrush = new VisualBrush(this.Parent as Visual);
        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen()) {
          dc.DrawRectangle(visualBrush, null, new Rect(0, 0, width, height));
        }

        // Rendering at 96 DPI makes one pixel equal one device-independent unit.
        var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        renderTarget.Render(drawingVisual);
        renderTarget.Freeze();

        return renderTarget;
      }
      catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Compares R, G and B only; alpha is ignored. With tolerance 10, (100,100,100) matches
    /// (110,95,100) but not (111,100,100).
    /// </summary>
    private bool ColorsSimilar(Color color1, Color color2, int tolerance) {
      int rDiff = Math.Abs(color1.R - color2.R);
      int gDiff = Math.Abs(color1.G - color2.G);
      int bDiff = Math.Abs(color1.B - color2.B);

      return rDiff <= tolerance && gDiff <= tolerance && bDiff <= tolerance;
    }

    /// <summary>
    /// Copies a single pixel with a 4-byte stride and reads it as B, G, R, A; any failure returns
    /// Transparent.
    /// </summary>
    private Color GetPixelColor(BitmapSource bitmap, int x, int y) {
      try {
        byte[] pixels = new byte[4];
        Int32Rect rect = new Int32Rect(x, y, 1, 1);
        bitmap.CopyPixels(rect, pixels, 4, 0);
        return Color.FromArgb(pixels[3], pixels[2], pixels[1], pixels[0]);
      }
      catch {
        return Colors.Transparent;
      }
    }

    /// <summary>
    /// Vertical spectrum bars. A fixed 1024-byte window is read; the count is at byte 2 and records
    /// start at byte 4.
    /// </summary>
    private void DrawSpectrumPreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;

      var fullData = AddressController.ReadArray(Attr.Extends.VP, 1024);
      if (fullData == null || fullData.Length < 10) return;

      int offset = 2;
      ushort count = (ushort)(fullData[offset] << 8 | fullData[offset + 1]);
      if (count == 0) return;

      offset += 2;
      for (int i = 0; i < count; i++) {
        if (offset + 10 > fullData.Length) break;

        // Record fields are colour, x, y and a fourth word; the line runs from (x,y) down or up to
        // that fourth value as its y.
        ushort color = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var drawingColor = ConvertRGB565ToColor(color);

        ushort x = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort y = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort height = (ushort)(fullData[offset++] << 8 | fullData[offset++]);

        double drawX = x - Geometry.X;
        double drawY = y - Geometry.Y;
        double endY = height - Geometry.Y;

        var linePen = new Pen(new SolidColorBrush(drawingColor), 1);
        dc.DrawLine(linePen, new Point(drawX, drawY), new Point(drawX, endY));
      }
    }

    /// <summary>
    /// Type 10 lines. Each record is colour, start x/y, end x/y, read from the same fixed 1024-byte
    /// window as the spectrum.
    /// </summary>
    private void DrawLinePreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;

      var fullData = AddressController.ReadArray(Attr.Extends.VP, 1024);
      if (fullData == null || fullData.Length < 10) return;

      int offset = 2;
      ushort count = (ushort)(fullData[offset] << 8 | fullData[offset + 1]);
      if (count == 0) return;

      offset += 2;
      for (int i = 0; i < count; i++) {
        if (offset + 12 > fullData.Length) break;

        ushort color = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var drawingColor = ConvertRGB565ToColor(color);

        ushort startX = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort startY = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort endX = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort endY = (ushort)(fullData[offset++] << 8 | fullData[offset++]);

        var linePen = new Pen(new SolidColorBrush(drawingColor), 1);
        dc.DrawLine(linePen, new Point(startX - Geometry.X, startY - Geometry.Y),
            new Point(endX - Geometry.X, endY - Geometry.Y));
      }
    }

    /// <summary>
    /// XOR-tints rectangles. Each 10-byte record is x1, y1, x2, y2, colour.
    /// </summary>
    private void DrawRectangleXorPreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)(headerData[0] << 8 | headerData[1]);
      ushort count = (ushort)(headerData[2] << 8 | headerData[3]);
      if (type != 13 || count == 0) return;

      int fullDataLength = 4 + (count * 10) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      int screenWidth = GlobalParameters.GetIntParam(DGUSUtility.Common.GlobalParamType.Screen_Width, 800);
      int screenHeight = GlobalParameters.GetIntParam(DGUSUtility.Common.GlobalParamType.Screen_Height, 480);

      // The window snapshot is taken once for all rectangles. If it fails, ApplyXorEffectToRegion
      // returns at its null check for every record.
      var screenBitmap = CaptureScreenContent(screenWidth, screenHeight);

      for (int i = 0; i < count; i++) {
        if (offset + 10 > fullData.Length) break;

        ushort x1 = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort y1 = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort x2 = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort y2 = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort color = (ushort)(fullData[offset++] << 8 | fullData[offset++]);

        var xorColor = ConvertRGB565ToColor(color);
        // Corners are normalised as in DrawRectanglePreview but kept in page coordinates; the
        // shift into widget space happens after cropping.
        var rect = new Rect(Math.Min(x1, x2), Math.Min(y1, y2), Math.Abs(x2 - x1), Math.Abs(y2 - y1));

        ApplyXorEffectToRegion(dc, screenBitmap, rect, xorColor);
      }
    }

    /// <summary>
    /// Same capture as CaptureFullPageBitmap but of the whole window hosting this widget; null when
    /// the widget has no window.
    /// </summary>
    private BitmapSource? CaptureScreenContent(int width, int height) {
      try {
        var parentWindow = Window.GetWindow(this);
        if (parentWindow == null) return null;

        var visualBrush = new VisualBrush(parentWindow);
        var drawingVisual = new DrawingVisual();
        using (var dc = drawingVisual.RenderOpen()) {
          dc.DrawRectangle(visualBrush, null, new Rect(0, 0, width, height));
        }

        var renderTarget = new RenderTargetBitmap(width, height, 96, 96, PixelFormats.Pbgra32);
        renderTarget.Render(drawingVisual);
        renderTarget.Freeze();

        return renderTarget;
      }
      catch (Exception) {
        return null;
      }
    }

    /// <summary>
    /// Clamps the rectangle to the snapshot, crops it, XORs it and draws the result over the same
    /// spot.
    /// </summary>
    private void ApplyXorEffectToRegion(DrawingContext dc, BitmapSource screenBitmap, Rect rect, Color xorColor) {
      if (screenBitmap == null) return;

      if (rect.Left < 0) rect = new Rect(0, rect.Top, rect.Width + rect.Left, rect.Height);
      if (rect.Top < 0) rect = new Rect(rect.Left, 0, rect.Width, rect.Height + rect.Top);
      // A rectangle from 700 to 900 on an 800-pixel-wide snapshot is trimmed to width 100.
      if (rect.Right > screenBitmap.PixelWidth) rect = new Rect(rect.Left, rect.Top, screenBitmap.PixelWidth - rect.Left, rect.Height);
      if (rect.Bottom > screenBitmap.PixelHeight) rect = new Rect(rect.Left, rect.Top, rect.Width, screenBitmap.PixelHeight - rect.Top);

      // After clamping, a rectangle with no area is skipped, because CroppedBitmap needs a
      // positive size.
      if (rect.Width <= 0 || rect.Height <= 0) return;

      var subBitmap = new CroppedBitmap(screenBitmap, new Int32Rect((int)rect.Left, (int)rect.Top, (int)rect.Width, (int)rect.Height));
      var xorBitmap = ApplyXorEffect(subBitmap, xorColor);
      // Shifts from page to widget coordinates only after cropping, because the crop needs
      // snapshot coordinates.
      rect = new Rect(rect.X - Geometry.X, rect.Y - Geometry.Y, rect.Width, rect.Height);
      dc.DrawImage(xorBitmap, rect);
    }

    /// <summary>
    /// XORs the B, G and R bytes of every pixel and keeps alpha. White (255,255,255) inverts each
    /// channel, so 200 becomes 55. Format and DPI are copied from the source.
    /// </summary>
    private BitmapSource ApplyXorEffect(BitmapSource source, Color xorColor) {
      int width = source.PixelWidth;
      int height = source.PixelHeight;
      int stride = width * 4;
      byte[] pixels = new byte[height * stride];
      source.CopyPixels(pixels, stride, 0);

      for (int i = 0; i < pixels.Length; i += 4) {
        pixels[i] = (byte)(pixels[i] ^ xorColor.B);
        pixels[i + 1] = (byte)(pixels[i + 1] ^ xorColor.G);
        pixels[i + 2] = (byte)(pixels[i + 2] ^ xorColor.R);
      }

      return BitmapSource.Create(width, height, source.DpiX, source.DpiY,
          source.Format, null, pixels, stride);
    }

    /// <summary>
    /// Type 17 ellipse outlines. Each record is centre x/y, x radius, y radius, colour.
    /// </summary>
    private void DrawEllipsePreview(DrawingContext dc, Rect drawArea, Pen pen) {
      if (AddressController == null) return;

      var headerData = AddressController.ReadArray(Attr.Extends.VP, 4);
      if (headerData == null || headerData.Length < 4) return;

      ushort type = (ushort)(headerData[0] << 8 | headerData[1]);
      ushort count = (ushort)(headerData[2] << 8 | headerData[3]);
      if (type != 17 || count == 0) return;

      int fullDataLength = 4 + (count * 10) + 2;
      var fullData = AddressController.ReadArray(Attr.Extends.VP, fullDataLength);
      if (fullData == null || fullData.Length < fullDataLength) return;

      int offset = 4;
      for (int i = 0; i < count; i++) {
        if (offset + 10 > fullData.Length) break;

        ushort centerX = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort centerY = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort xRadius = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort yRadius = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort color = (ushort)(fullData[offset++] << 8 | fullData[offset++]);

        var drawingColor = ConvertRGB565ToColor(color);
        var ellipsePen = new Pen(new SolidColorBrush(drawingColor), 1);

        var centerPoint = new Point(centerX - Geometry.X, centerY - Geometry.Y);
        dc.DrawEllipse(null, ellipsePen, centerPoint, xRadius, yRadius);
      }
    }

    /// <summary>
    /// One-bit bitmaps with foreground and background colours. A fixed 4096-byte window is read,
    /// with the count at byte 2 and variable-length records from byte 4.
    /// </summary>
    private void DrawBitmap2ColorPreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var fullData = AddressController.ReadArray(Attr.Extends.VP, 4096);
      if (fullData == null || fullData.Length < 10) return;

      int offset = 2;
      ushort count = (ushort)(fullData[offset] << 8 | fullData[offset + 1]);
      if (count == 0) return;

      offset += 2;
      for (int i = 0; i < count; i++) {
        if (offset + 12 > fullData.Length) break;

        ushort x = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort y = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort width = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort height = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort color = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var foreColor = ConvertRGB565ToColor(color);
        ushort backcolor = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var backColor = ConvertRGB565ToColor(backcolor);

        // Rows are padded to an even byte count. Width 20 needs 3 bytes, rounded up to 4.
        int bytesPerLine = (int)Math.Ceiling(width / 8.0);
        if (bytesPerLine % 2 != 0) bytesPerLine++;
        int totalBytes = bytesPerLine * height;
        // A bitmap that would run past the 4096-byte window ends the loop, so later records are
        // not drawn either.
        if (offset + totalBytes > fullData.Length) break;

        var bitmapData = new byte[totalBytes];
        Array.Copy(fullData, offset, bitmapData, 0, totalBytes);
        offset += totalBytes;

        double displayX = x - Geometry.X;
        double displayY = y - Geometry.Y;

        // The offset has already moved past this record's data, so a zero-sized bitmap is skipped
        // without losing sync.
        if (width == 0 || height == 0) continue;

        var dv = new DrawingVisual();
        using (DrawingContext drawingContext = dv.RenderOpen()) {
          // The whole area is filled with the background colour first, and only set bits are
          // painted in the foreground colour.
          drawingContext.DrawRectangle(new SolidColorBrush(backColor), null, new Rect(0, 0, width, height));

          int byteIndex = 0;
          for (int row = 0; row < height; row++) {
            if (byteIndex >= bitmapData.Length) break;
            for (int col = 0; col < width; col++) {
              int currentByte = byteIndex + col / 8;
              if (currentByte >= bitmapData.Length) break;
              // The most significant bit is the leftmost pixel: column 0 is bit 7 and column 9 is
              // bit 6 of the second byte.
              int bit = 7 - col % 8;
              bool pixelOn = ((bitmapData[currentByte] >> bit) & 1) == 1;
              if (pixelOn) {
                drawingContext.DrawRectangle(new SolidColorBrush(foreColor), null, new Rect(col, row, 1, 1));
              }
            }
            byteIndex += bytesPerLine;
          }
        }

        // The drawing is flattened into a 96-DPI bitmap and placed at its pixel size.
        var bmp = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        dc.DrawImage(bmp, new Rect(displayX, displayY, (int)width, (int)height));
      }
    }

    /// <summary>
    /// Two-bit bitmaps with four colours. The 16-byte record header is x, y, width, height and four
    /// RGB565 colours, followed by pixel data.
    /// </summary>
    private void DrawBitmap4ColorPreview(DrawingContext dc, Rect drawArea) {
      if (AddressController == null) return;

      var fullData = AddressController.ReadArray(Attr.Extends.VP, 4096);
      if (fullData == null || fullData.Length < 10) return;

      int offset = 2;
      ushort count = (ushort)(fullData[offset] << 8 | fullData[offset + 1]);
      if (count == 0) return;

      offset += 2;
      for (int i = 0; i < count; i++) {
        if (offset + 16 > fullData.Length) break;

        ushort x = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort y = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort width = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort height = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        ushort color0rgb = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var fcolor0 = ConvertRGB565ToColor(color0rgb);
        ushort color1rgb = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var color1 = ConvertRGB565ToColor(color1rgb);
        ushort color2rgb = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var color2 = ConvertRGB565ToColor(color2rgb);
        ushort color3rgb = (ushort)(fullData[offset++] << 8 | fullData[offset++]);
        var color3 = ConvertRGB565ToColor(color3rgb);

        // Four pixels per byte, with rows padded to a multiple of 4 bytes. Width 10 needs 3 bytes,
        // rounded to 4; width 17 needs 5, rounded to 8.
        int bytesPerLine = (int)Math.Ceiling(width / 4.0);
        if (bytesPerLine % 4 != 0)
          bytesPerLine = (bytesPerLine + 3) / 4 * 4;

        int totalBytes = bytesPerLine * height;
        if (offset + totalBytes > fullData.Length) break;

        var bitmapData = new byte[totalBytes];
        Array.Copy(fullData, offset, bitmapData, 0, totalBytes);
        offset += totalBytes;

        double displayX = x - Geometry.X;
        double displayY = y - Geometry.Y;

        if (width == 0 || height == 0) continue;

        var dv = new DrawingVisual();
        using (DrawingContext drawingContext = dv.RenderOpen()) {
          int byteIndex = 0;
          for (int row = 0; row < height; row++) {
            if (byteIndex >= bitmapData.Length) break;
            for (int col = 0; col < width; col++) {
              int currentPixelByte = byteIndex + col / 4;
              if (currentPixelByte >= bitmapData.Length) break;
              // The top two bits hold the leftmost pixel: column 0 uses shift 6 and column 3 uses
              // shift 0.
              int shift = 6 - 2 * (col % 4);
              int colorIndex = (bitmapData[currentPixelByte] >> shift) & 0x03;
              Color colorToUse;
              switch (colorIndex) {
                case 0: colorToUse = fcolor0; break;
                case 1: colorToUse = color1; break;
                case 2: colorToUse = color2; break;
                case 3: colorToUse = color3; break;
                default: colorToUse = Colors.Transparent; break;
              }
              // Every pixel is painted, including index 0, so there is no separate background
              // pass.
              drawingContext.DrawRectangle(new SolidColorBrush(colorToUse), null, new Rect(col, row, 1, 1));
            }
            byteIndex += bytesPerLine;
          }
        }

        var bmp = new RenderTargetBitmap((int)width, (int)height, 96, 96, PixelFormats.Pbgra32);
        bmp.Render(dv);
        dc.DrawImage(bmp, new Rect(displayX, displayY, (int)width, (int)height));
      }
    }

    /// <summary>
    /// Expands the 5-6-5 fields to 0–255 with integer scaling. 0x8410 has fields 16, 32, 16 and
    /// gives (131, 129, 131); 0xFFFF gives white.
    /// </summary>
    private Color ConvertRGB565ToColor(ushort rgb565) {
      byte redValue = (byte)((rgb565 & 0xF800) >> 11);
      byte greenValue = (byte)((rgb565 & 0x07E0) >> 5);
      byte blueValue = (byte)(rgb565 & 0x001F);

      byte r = (byte)((redValue * 255) / 31);
      byte g = (byte)((greenValue * 255) / 63);
      byte b = (byte)((blueValue * 255) / 31);

      return Color.FromRgb(r, g, b);
    }

    /// <summary>
    /// The widget watches 8 words from VP; OnAddressValueChanged uses this as its range length.
    /// </summary>
    public override int CalculateAddrLen() {
      return 8;
    }

    /// <summary>
    /// Only writes inside [VP, VP+8) trigger a redraw. With VP 0x5000, 0x5007 redraws and 0x5008
    /// does not.
    /// </summary>
    public override void OnAddressValueChanged(DeviceAddressEventArgs eventArgs) {
      ushort addr = (ushort)eventArgs.Address;
      if (IsAddressInRange(addr, Attr.Extends.VP, CalculateAddrLen())) {
        InvalidateVisual();
      }
    }

    private bool IsAddressInRange(ushort address, ushort startAddress, int length) {
      return address >= startAddress && address < startAddress + length;
    }

    /// <summary>
    /// Builds one display-variable entry for this page with the VP and SP from the settings and a
    /// 14-byte description, then always returns 0.
    /// </summary>
    public override int Generate(int pageId, FileBuildTools buildTools) {
      var variable = new DisplayVariableInfo();
      variable.PageId = (ushort)pageId;
      variable.Mode = (byte)CommandType.BASIC_GRAPHICS_CONTROL;
      variable.Type = (byte)DisplayVariableType.BasicGraphicsControl;
      variable.SP = Attr.Extends.SP;
      variable.LenDsc = 8;
      variable.VP = Attr.Extends.VP;

      // Bytes 0–7 hold the widget's left, top, right and bottom edges as 16-bit values, each cast
      // to ushort.
      ByteArrayHelper.WriteUInt16(ref variable.Description, 0, (ushort)Geometry.X);
      ByteArrayHelper.WriteUInt16(ref variable.Description, 2, (ushort)Geometry.Y);
      ByteArrayHelper.WriteUInt16(ref variable.Description, 4, (ushort)Geometry.Right);
      ByteArrayHelper.WriteUInt16(ref variable.Description, 6, (ushort)Geometry.Bottom);
      // Byte 8 is 0x5A when dashed lines are enabled and 0 otherwise.
      ByteArrayHelper.WriteByte(ref variable.Description, 8, (byte)(Attr.Extends.Dashed_Line_En != 0 ? 0x5A : 0x00));
      // Bytes 9–12 take the four dash format values, each cast to a byte so only its low 8 bits
      // are kept; byte 13 is written as 0.
      ByteArrayHelper.WriteByte(ref variable.Description, 9, (byte)Attr.Extends.Format1);
      ByteArrayHelper.WriteByte(ref variable.Description, 10, (byte)Attr.Extends.Format2);
      ByteArrayHelper.WriteByte(ref variable.Description, 11, (byte)Attr.Extends.Format3);
      ByteArrayHelper.WriteByte(ref variable.Description, 12, (byte)Attr.Extends.Format4);
      ByteArrayHelper.WriteByte(ref variable.Description, 13, 0);

      buildTools.DisplayVariableBuilder.Add(variable);

      return 0;
    }
  }
}
