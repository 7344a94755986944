/*
 * Renders ring-shaped progress gauges as WPF bitmaps and exports them as encoded bytes, streams or
 * files. Fluent setters store geometry, colour, text, stripe and cap settings in shared instance
 * fields, and every render reads those fields, so configuration has to happen before generation.
 * CreateProgressBitmap maps a value to a 0–1 fraction, draws a background arc, a foreground arc
 * and an optional centred percentage label onto an off-screen Canvas, then rasterises it. Angles
 * are kept in degrees within [0, 360) and shifted by 90 when turned into points, so 0 lies at the
 * bottom and larger angles run clockwise on screen. Batch methods step from the minimum value to
 * the maximum.
 */
using DGUSUtility.Tools;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using Color = System.Windows.Media.Color;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Path = System.Windows.Shapes.Path;

namespace VeldeZa.Tools
{
    /// <summary>
    /// Each instance carries one mutable configuration. The Set methods return the same instance so
    /// calls can be chained, and every image produced afterwards uses whatever settings are in
    /// place at that moment.
    /// </summary>
    public class ArcProgressGenerator
    {
        /// <summary>
        /// Start and end of the gauge track in degrees, kept in [0, 360) by NormalizeAngle. 0 is
        /// the bottom of the image, 90 the left, 180 the top and 270 the right. Equal values mean a
        /// full circle.
        /// </summary>
        private double _startAngle;
        private double _endAngle;
        /// <summary>
        /// Value range that CalculateProgress maps onto the track; no ordering or inequality is
        /// enforced between the two bounds.
        /// </summary>
        private double _minValue;
        private double _maxValue;
        /// <summary>
        /// Pixel radii of the ring band, measured from the image centre. The band is outer minus
        /// inner wide, and round caps use half that width as their radius.
        /// </summary>
        private double _outerRadius;
        private double _innerRadius;
        /// <summary>
        /// Stroke width of the outline drawn around every arc, ring, stripe and cap.
        /// </summary>
        private double _borderThickness;
        /// <summary>
        /// Background fills the whole track, foreground fills the progressed part, and border
        /// colours every outline.
        /// </summary>
        private ColorConfig _backgroundColorConfig;
        private ColorConfig _foregroundColorConfig;
        private ColorConfig _borderColorConfig;
        /// <summary>
        /// Width and height of the square output in pixels. The centre is found by integer
        /// division, so a size of 221 gives a centre of 110.
        /// </summary>
        private int _imageSize;
        private string _outputFolder;
        /// <summary>
        /// Digits after the decimal point in the percentage label; SetDecimalPlaces keeps this from
        /// going negative.
        /// </summary>
        private int _decimalPlaces;
        private ProgressDirection _direction;
        /// <summary>
        /// Transparency percentage from 0 to 100, applied by ApplyOpacity. 0 leaves colours as
        /// given, 100 makes them fully transparent, and higher values mean more transparent.
        /// </summary>
        private double _opacity;
        private bool _showText;
        private FontFamily _textFontFamily;
        private double _textFontSize;
        private FontWeight _textFontWeight;
        private FontStyle _textFontStyle;
        private bool _textStrikethrough;
        private bool _textUnderline;
        private ColorConfig _textColorConfig;
        /// <summary>
        /// When set, arcs are drawn as separate stripes. Stripe width and gap are measured in
        /// degrees of arc, not in pixels.
        /// </summary>
        private bool _useStripes;
        private double _stripeWidth;
        private double _stripeGap;
        /// <summary>
        /// Round adds semicircular caps at both ends of solid partial arcs; striped arcs and full
        /// rings are drawn without caps.
        /// </summary>
        private ProgressCapStyle _capStyle;

        /// <summary>
        /// Only the angles, value range and output folder come from arguments; everything else
        /// starts at fixed defaults. For example, radii 100 and 80 give a 20-pixel band centred in
        /// a 220-pixel image, which leaves a 10-pixel margin.
        /// </summary>
        public ArcProgressGenerator(double startAngle = 60, double endAngle = 300,
                                   double minValue = 0, double maxValue = 100,
                                   string outputFolder = "Progress")
        {
            _startAngle = startAngle;
            _endAngle = endAngle;
            _minValue = minValue;
            _maxValue = maxValue;
            _outerRadius = 100;
            _innerRadius = 80;
            _borderThickness = 1;
            _backgroundColorConfig = ColorConfig.CreateSolid(Colors.LightGray);
            _foregroundColorConfig = ColorConfig.CreateSolid(Colors.Green);
            _borderColorConfig = ColorConfig.CreateSolid(Colors.Black);
            _imageSize = 220;
            _outputFolder = outputFolder;
            _decimalPlaces = 2;
            _direction = ProgressDirection.Clockwise;
            _opacity = 0;
            _showText = true;
            _textFontFamily = new FontFamily("Arial");
            _textFontSize = 16;
            _textFontWeight = FontWeights.Bold;
            _textFontStyle = FontStyles.Normal;
            _textStrikethrough = false;
            _textUnderline = false;
            _textColorConfig = ColorConfig.CreateSolid(Colors.Black);
            _useStripes = false;
            _stripeWidth = 10;
            _stripeGap = 5;
            _capStyle = ProgressCapStyle.Flat;

            // Normalising after assignment lets callers pass angles outside [0, 360): -60 becomes
            // 300 and 420 becomes 60. With the defaults 60 and 300 the track covers 240 degrees
            // and leaves a gap centred at the bottom.
            _startAngle = NormalizeAngle(_startAngle);
            _endAngle = NormalizeAngle(_endAngle);
        }

        /// <summary>
        /// Angles that normalise to the same value, such as 0 and 360, make CreateProgressBitmap
        /// treat the track as a full circle.
        /// </summary>
        public ArcProgressGenerator SetAngle(double startAngle, double endAngle)
        {
            _startAngle = NormalizeAngle(startAngle);
            _endAngle = NormalizeAngle(endAngle);
            return this;
        }

        /// <summary>
        /// The bounds are stored as given; equal bounds make CalculateProgress divide by zero.
        /// </summary>
        public ArcProgressGenerator SetValue(double minValue, double maxValue)
        {
            _minValue = minValue;
            _maxValue = maxValue;
            return this;
        }

        /// <summary>
        /// No check keeps the inner radius below the outer one. SetImageSize does not scale these
        /// radii, so any part beyond half the image size falls outside the bitmap and is cut off.
        /// </summary>
        public ArcProgressGenerator SetRadius(double outerRadius, double innerRadius)
        {
            _outerRadius = outerRadius;
            _innerRadius = innerRadius;
            return this;
        }

        public ArcProgressGenerator SetBorderThickness(double borderThickness)
        {
            _borderThickness = borderThickness;
            return this;
        }

        /// <summary>
        /// Only the canvas and bitmap size change; the radii stay as set, so the ring does not grow
        /// with the image.
        /// </summary>
        public ArcProgressGenerator SetImageSize(int imageSize)
        {
            _imageSize = imageSize;
            return this;
        }

        /// <summary>
        /// Replaces any gradients on the three fills with solid colours and leaves the text colour
        /// unchanged.
        /// </summary>
        public ArcProgressGenerator SetColors(Color backgroundColor, Color foregroundColor, Color borderColor)
        {
            _backgroundColorConfig = ColorConfig.CreateSolid(backgroundColor);
            _foregroundColorConfig = ColorConfig.CreateSolid(foregroundColor);
            _borderColorConfig = ColorConfig.CreateSolid(borderColor);
            return this;
        }

        public ArcProgressGenerator SetBackgroundColor(ColorConfig colorConfig)
        {
            _backgroundColorConfig = colorConfig;
            return this;
        }

        public ArcProgressGenerator SetForegroundColor(ColorConfig colorConfig)
        {
            _foregroundColorConfig = colorConfig;
            return this;
        }

        public ArcProgressGenerator SetBorderColor(ColorConfig colorConfig)
        {
            _borderColorConfig = colorConfig;
            return this;
        }

        public ArcProgressGenerator SetTextColor(ColorConfig colorConfig)
        {
            _textColorConfig = colorConfig;
            return this;
        }

        /// <summary>
        /// Negative counts clamp to 0, which prints whole percentages.
        /// </summary>
        public ArcProgressGenerator SetDecimalPlaces(int decimalPlaces)
        {
            _decimalPlaces = Math.Max(0, decimalPlaces);
            return this;
        }

        public ArcProgressGenerator SetDirection(ProgressDirection direction)
        {
            _direction = direction;
            return this;
        }

        /// <summary>
        /// Clamped to 0..100; ApplyOpacity turns the value into an alpha channel, so 25 yields
        /// alpha 191.
        /// </summary>
        public ArcProgressGenerator SetOpacity(double opacity)
        {
            _opacity = Math.Max(0, Math.Min(100, opacity));
            return this;
        }

        public ArcProgressGenerator SetShowText(bool show)
        {
            _showText = show;
            return this;
        }

        public ArcProgressGenerator SetTextFont(string fontFamily)
        {
            _textFontFamily = new FontFamily(fontFamily);
            return this;
        }

        public ArcProgressGenerator SetTextFont(FontFamily fontFamily)
        {
            _textFontFamily = fontFamily;
            return this;
        }

        /// <summary>
        /// Negative sizes clamp to 0. A size of 0 suppresses the label entirely, because
        /// CreateProgressBitmap checks for it before drawing text.
        /// </summary>
        public ArcProgressGenerator SetTextSize(double fontSize)
        {
            _textFontSize = Math.Max(0, fontSize);
            return this;
        }

        public ArcProgressGenerator SetTextColor(Color color)
        {
            _textColorConfig = ColorConfig.CreateSolid(color);
            return this;
        }

        /// <summary>
        /// Sets all four flags at once, so any flag left at its default is reset even if an earlier
        /// call set it.
        /// </summary>
        public ArcProgressGenerator SetTextStyle(bool bold = true, bool italic = false,
                                            bool strikethrough = false, bool underline = false)
        {
            _textFontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            _textFontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
            _textStrikethrough = strikethrough;
            _textUnderline = underline;
            return this;
        }

        /// <summary>
        /// Overwrites every text setting in one call; a null colour configuration falls back to
        /// solid black.
        /// </summary>
        public ArcProgressGenerator SetTextAppearance(string fontFamily = "Arial",
            double fontSize = 16,
            ColorConfig colorConfig = null,
            bool bold = true, bool italic = false,
            bool strikethrough = false, bool underline = false)
        {
            _textFontFamily = new FontFamily(fontFamily);
            _textFontSize = Math.Max(0, fontSize);
            _textColorConfig = colorConfig ?? ColorConfig.CreateSolid(Colors.Black);
            _textFontWeight = bold ? FontWeights.Bold : FontWeights.Normal;
            _textFontStyle = italic ? FontStyles.Italic : FontStyles.Normal;
            _textStrikethrough = strikethrough;
            _textUnderline = underline;
            return this;
        }

        /// <summary>
        /// Width and gap are each clamped to at least 1 degree. Their sum is the repeat period, so
        /// the defaults place a stripe every 15 degrees.
        /// </summary>
        public ArcProgressGenerator SetStripeStyle(bool useStripes, double stripeWidth = 10, double stripeGap = 5)
        {
            _useStripes = useStripes;
            _stripeWidth = Math.Max(1, stripeWidth);
            _stripeGap = Math.Max(1, stripeGap);
            return this;
        }

        public ArcProgressGenerator SetCapStyle(ProgressCapStyle capStyle)
        {
            _capStyle = capStyle;
            return this;
        }

        /// <summary>
        /// Renders afresh on each call; nothing is cached between values.
        /// </summary>
        public BitmapSource GetProgressImageSource(double value)
        {
            return CreateProgressBitmap(value);
        }

        /// <summary>
        /// The quality value only affects JPEG output.
        /// </summary>
        public byte[] GetProgressImageBytes(double value, ProgressImageFormat format = ProgressImageFormat.PNG, int quality = 90)
        {
            var bitmap = CreateProgressBitmap(value);
            return BitmapToBytes(bitmap, format, quality);
        }

        /// <summary>
        /// The returned stream is positioned at 0 and is the caller's to dispose.
        /// </summary>
        public MemoryStream GetProgressImageStream(double value, ProgressImageFormat format = ProgressImageFormat.PNG, int quality = 90)
        {
            var bitmap = CreateProgressBitmap(value);
            return BitmapToStream(bitmap, format, quality);
        }

        /// <summary>
        /// Renders once, then encodes the same bitmap into bytes and, when includeStream is set, a
        /// second time into a stream. Progress holds the clamped fraction, not the raw value.
        /// </summary>
        public ProgressImageResult GetProgressImageResult(double value, ProgressImageFormat format = ProgressImageFormat.PNG,
                                                     int quality = 90, string filename = null, bool includeStream = false)
        {
            double progress = CalculateProgress(value);
            BitmapSource bitmap = CreateProgressBitmap(value);
            byte[] bytes = BitmapToBytes(bitmap, format, quality);
            MemoryStream stream = includeStream ? BitmapToStream(bitmap, format, quality) : null;

            return new ProgressImageResult
            {
                Value = value,
                Progress = progress,
                ImageSource = bitmap,
                ImageBytes = bytes,
                ImageStream = stream,
                Format = format,
                Filename = filename
            };
        }

        /// <summary>
        /// Keys are the sampled values. The loop runs while the previous value lies below the
        /// maximum and clamps an overshoot to the maximum, so the maximum is included whenever the
        /// minimum does not exceed it. For 0..10 with step 3 the keys are 0, 3, 6, 9 and 10. Only
        /// the step advances the loop, so it is expected to be positive; a maximum below the
        /// minimum yields no images.
        /// </summary>
        public Dictionary<double, BitmapSource> GetAllProgressImageSources(double step = 1)
        {
            var images = new Dictionary<double, BitmapSource>();

            for (double value = _minValue; value - step < _maxValue; value += step)
            {
                if (value > _maxValue) value = _maxValue;
                images[value] = CreateProgressBitmap(value);
                // The tolerance ends the loop once accumulated steps land on or near the maximum.
                // Repeated fractional steps drift (0.1 + 0.2 gives 0.30000000000000004), and keys
                // carry that drift.
                if (Math.Abs(value - _maxValue) < 0.001) break;
            }

            return images;
        }

        /// <summary>
        /// Same sampling as GetAllProgressImageSources, but each bitmap is encoded and only its
        /// bytes are kept.
        /// </summary>
        public Dictionary<double, byte[]> GetAllProgressImageBytes(ProgressImageFormat format = ProgressImageFormat.PNG,
                                                                  int quality = 90, double step = 1)
        {
            var images = new Dictionary<double, byte[]>();

            for (double value = _minValue; value - step < _maxValue; value += step)
            {
                if (value > _maxValue) value = _maxValue;
                var bitmap = CreateProgressBitmap(value);
                images[value] = BitmapToBytes(bitmap, format, quality);
                if (Math.Abs(value - _maxValue) < 0.001) break;
            }

            return images;
        }

        /// <summary>
        /// Same sampling again; each value gets its own open MemoryStream, and DisposeStreams can
        /// release them all in one call.
        /// </summary>
        public Dictionary<double, MemoryStream> GetAllProgressImageStreams(ProgressImageFormat format = ProgressImageFormat.PNG,
                                                                       int quality = 90, double step = 1)
        {
            var images = new Dictionary<double, MemoryStream>();

            for (double value = _minValue; value - step < _maxValue; value += step)
            {
                if (value > _maxValue) value = _maxValue;
                var bitmap = CreateProgressBitmap(value);
                images[value] = BitmapToStream(bitmap, format, quality);
                if (Math.Abs(value - _maxValue) < 0.001) break;
            }

            return images;
        }

        /// <summary>
        /// Builds one result per sampled value in ascending order. The filename is the prefix plus
        /// the value's default string form, so 12.5 gives progress_12.5 under a culture that uses a
        /// dot as the decimal separator. The extension is added only when saving.
        /// </summary>
        public List<ProgressImageResult> GetAllProgressImageResults(ProgressImageFormat format = ProgressImageFormat.PNG,
                                                                int quality = 90, double step = 1,
                                                                string filenamePrefix = "progress_",
                                                                bool includeStream = false)
        {
            var results = new List<ProgressImageResult>();

            for (double value = _minValue; value - step < _maxValue; value += step)
            {
                if (value > _maxValue) value = _maxValue;

                double progress = CalculateProgress(value);
                BitmapSource bitmap = CreateProgressBitmap(value);
                byte[] bytes = BitmapToBytes(bitmap, format, quality);
                MemoryStream stream = includeStream ? BitmapToStream(bitmap, format, quality) : null;

                results.Add(new ProgressImageResult
                {
                    Value = value,
                    Progress = progress,
                    ImageSource = bitmap,
                    ImageBytes = bytes,
                    ImageStream = stream,
                    Format = format,
                    Filename = $"{filenamePrefix}{value}"
                });

                if (Math.Abs(value - _maxValue) < 0.001) break;
            }

            return results;
        }

        /// <summary>
        /// Writes each result's bytes to the folder as its filename plus the extension for its
        /// format, overwriting existing files. A result whose write throws, for example because its
        /// bytes are null or its filename is illegal, is skipped silently, so the return value
        /// counts the files actually written. A null list throws before the loop.
        /// </summary>
        public int SaveImageResults(List<ProgressImageResult> imageResults, string outputFolder = null)
        {
            // A null argument falls back to the folder given to the constructor; relative paths
            // resolve against the process working directory.
            string folder = outputFolder ?? _outputFolder;

            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }

            int savedCount = 0;
            foreach (var result in imageResults)
            {
                try
                {
                    string extension = GetFileExtension(result.Format);
                    string filePath = System.IO.Path.Combine(folder, result.Filename + extension);
                    File.WriteAllBytes(filePath, result.ImageBytes);
                    savedCount++;
                }
                catch (Exception)
                {
                }
            }

            return savedCount;
        }

        /// <summary>
        /// A linear mapping clamped to 0..1: with range 0..200, a value of 50 gives 0.25, -10 gives
        /// 0 and 250 gives 1. With equal bounds the minimum itself yields NaN, which the clamp
        /// passes through, while values above it yield 1.
        /// </summary>
        private double CalculateProgress(double value)
        {
            double progress = (value - _minValue) / (_maxValue - _minValue);
            return Math.Max(0, Math.Min(1, progress));
        }

        private BitmapSource CreateProgressBitmap(double value)
        {
            double progress = CalculateProgress(value);

            // The canvas is never placed in a window; it exists only to be laid out and rendered
            // below. Its transparent background means only the drawn shapes appear in the bitmap.
            var canvas = new Canvas
            {
                Width = _imageSize,
                Height = _imageSize,
                Background = new SolidColorBrush(Colors.Transparent)
            };

            // Both centres are ints, so an odd image size puts the centre half a pixel left of and
            // above the true middle.
            var centerX = _imageSize / 2;
            var centerY = _imageSize / 2;

            // Start and end within 0.01 degree of each other count as a full circle, which gets
            // its own span rules below.
            bool isFullCircle = Math.Abs(_startAngle - _endAngle) < 0.01;

            // After normalisation, a start above the end means the clockwise track crosses 0
            // degrees. The code therefore adds 360 to the end to keep the span positive: start 300
            // and end 60 give a clockwise track from 300 to 420.
            bool isReverseArc = _startAngle > _endAngle;

            double progressEndAngle;
            double arcStartAngle;
            double arcEndAngle;

            // Each branch sets the background span (arcStartAngle to arcEndAngle) and the angle
            // where the progressed part ends. Clockwise progress grows upward from the start
            // angle. Counterclockwise progress grows downward from it, so its foreground is drawn
            // from progressEndAngle up to the start angle, or to the start plus 360.
            if (isFullCircle)
            {
                if (_direction == ProgressDirection.Clockwise)
                {
                    arcStartAngle = _startAngle;
                    arcEndAngle = _startAngle + 360;
                    progressEndAngle = _startAngle + (progress * 360);
                }
                else
                {
                    arcStartAngle = _startAngle;
                    arcEndAngle = _startAngle + 360;
                    // For a counterclockwise full circle with start 0, half progress fills from
                    // 180 up to 360, the half reached by moving down from the start.
                    progressEndAngle = _startAngle + 360 - (progress * 360);
                }
            }
            else
            {
                if (_direction == ProgressDirection.Clockwise)
                {
                    if (isReverseArc)
                    {
                        arcStartAngle = _startAngle;
                        arcEndAngle = _endAngle + 360;
                        progressEndAngle = _startAngle + (progress * (_endAngle + 360 - _startAngle));
                    }
                    else
                    {
                        arcStartAngle = _startAngle;
                        arcEndAngle = _endAngle;
                        // With the default 60..300 track, progress 0.5 ends at 60 + 0.5 * 240 =
                        // 180.
                        progressEndAngle = _startAngle + (progress * (_endAngle - _startAngle));
                    }
                }
                else
                {
                    if (isReverseArc)
                    {
                        arcStartAngle = _endAngle;
                        arcEndAngle = _startAngle;
                        // With start 300, end 60 and progress 0.25, the track runs down from 300
                        // to 60 and progress ends at 300 - 0.25 * 240 = 240.
                        progressEndAngle = _startAngle - (progress * (_startAngle - _endAngle));
                    }
                    else
                    {
                        arcStartAngle = _endAngle;
                        arcEndAngle = _startAngle + 360;
                        // With the start below the end, going counterclockwise from the start
                        // passes through 0, so the track covers the other side of the circle: 300
                        // to 420 for start 60 and end 300. Progress 0.5 then ends at 420 - 0.5 *
                        // 120 = 360.
                        progressEndAngle = _startAngle + 360 - (progress * (_startAngle + 360 - _endAngle));
                    }
                }
            }

            // The background is added first, so the foreground and label, added later, paint over
            // it.
            DrawArc(canvas, centerX, centerY, arcStartAngle, arcEndAngle, _backgroundColorConfig);

            // At zero progress only the background is drawn.
            if (progress > 0)
            {
                if (isFullCircle)
                {
                    if (_direction == ProgressDirection.Clockwise)
                    {
                        // At full progress this span reaches 360 degrees, which DrawArc turns into
                        // a full ring.
                        DrawArc(canvas, centerX, centerY, _startAngle, progressEndAngle, _foregroundColorConfig);
                    }
                    else
                    {
                        DrawArc(canvas, centerX, centerY, progressEndAngle, _startAngle + 360, _foregroundColorConfig);
                    }
                }
                else
                {
                    if (_direction == ProgressDirection.Clockwise)
                    {
                        if (isReverseArc)
                        {
                            DrawArc(canvas, centerX, centerY, _startAngle, progressEndAngle, _foregroundColorConfig);
                        }
                        else
                        {
                            DrawArc(canvas, centerX, centerY, _startAngle, progressEndAngle, _foregroundColorConfig);
                        }
                    }
                    else
                    {
                        if (isReverseArc)
                        {
                            DrawArc(canvas, centerX, centerY, progressEndAngle, _startAngle, _foregroundColorConfig);
                        }
                        else
                        {
                            DrawArc(canvas, centerX, centerY, progressEndAngle, _startAngle + 360, _foregroundColorConfig);
                        }
                    }
                }
            }

            // The label shows the clamped progress as a percentage, not the raw value: a value of
            // 50 in 0..200 with two decimals reads 25.00%. The F format uses the current culture's
            // decimal separator.
            if (_showText && _textFontSize > 0)
            {
                var format = _decimalPlaces == 0 ? "F0" : $"F{_decimalPlaces}";
                var text = (progress * 100).ToString(format) + "%";
                var textBlock = new TextBlock
                {
                    Text = text,
                    FontFamily = _textFontFamily,
                    FontWeight = _textFontWeight,
                    FontStyle = _textFontStyle,
                    FontSize = _textFontSize,
                    Foreground = CreateBrush(_textColorConfig, new Rect(0, 0, _imageSize, _imageSize))
                };

                if (_textStrikethrough)
                    textBlock.TextDecorations.Add(TextDecorations.Strikethrough[0]);

                if (_textUnderline)
                    textBlock.TextDecorations.Add(TextDecorations.Underline[0]);

                // Measuring with unbounded space yields the text's natural size, which is then
                // used to centre the block on the image centre.
                textBlock.Measure(new Size(double.PositiveInfinity, double.PositiveInfinity));
                Canvas.SetLeft(textBlock, centerX - textBlock.DesiredSize.Width / 2);
                Canvas.SetTop(textBlock, centerY - textBlock.DesiredSize.Height / 2);
                canvas.Children.Add(textBlock);
            }

            // The canvas is outside any visual tree, so layout has to be run by hand. Without
            // Measure and Arrange its children would have no positions and the render would come
            // out blank.
            canvas.Measure(new Size(_imageSize, _imageSize));
            canvas.Arrange(new Rect(0, 0, _imageSize, _imageSize));

            // At 96 DPI one WPF unit maps to one pixel, so the bitmap is exactly imageSize square.
            // The premultiplied 32-bit format keeps the transparent background.
            RenderTargetBitmap bitmap = new RenderTargetBitmap(_imageSize, _imageSize, 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(canvas);

            return bitmap;
        }

        /// <summary>
        /// JPEG goes to JpegHelper.ConvertToJpeg444 with the caller's quality. Every other format
        /// is encoded by the matching WPF encoder into a temporary stream, whose contents are
        /// copied out as an array.
        /// </summary>
        private byte[] BitmapToBytes(BitmapSource bitmap, ProgressImageFormat format, int quality)
        {
            switch (format)
            {
                case ProgressImageFormat.JPEG:
                    return JpegHelper.ConvertToJpeg444(bitmap, quality);
                default:
                    BitmapEncoder encoder = CreateBitmapEncoder(format, quality);
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));

                    using (var stream = new MemoryStream())
                    {
                        encoder.Save(stream);
                        return stream.ToArray();
                    }
            }
        }

        /// <summary>
        /// Mirrors BitmapToBytes but hands back the stream itself instead of a copy; the caller
        /// owns it.
        /// </summary>
        private MemoryStream BitmapToStream(BitmapSource bitmap, ProgressImageFormat format, int quality)
        {
            switch (format)
            {
                case ProgressImageFormat.JPEG:
                    return new MemoryStream(JpegHelper.ConvertToJpeg444(bitmap, quality));

                default:
                    BitmapEncoder encoder = CreateBitmapEncoder(format, quality);
                    encoder.Frames.Add(BitmapFrame.Create(bitmap));
                    var stream = new MemoryStream();
                    encoder.Save(stream);
                    stream.Position = 0; // 重置位置以便读取
                    return stream;
            }
        }

        /// <summary>
        /// Unknown formats fall back to PNG, which matches GetFileExtension. The JPEG branch clamps
        /// quality into 1..100, so 0 becomes 1 and 150 becomes 100.
        /// </summary>
        private BitmapEncoder CreateBitmapEncoder(ProgressImageFormat format, int quality)
        {
            switch (format)
            {
                case ProgressImageFormat.PNG:
                    return new PngBitmapEncoder();

                case ProgressImageFormat.JPEG:
                    return new JpegBitmapEncoder { QualityLevel = Math.Max(1, Math.Min(100, quality)) };

                case ProgressImageFormat.BMP:
                    return new BmpBitmapEncoder();

                case ProgressImageFormat.GIF:
                    return new GifBitmapEncoder();

                case ProgressImageFormat.TIFF:
                    return new TiffBitmapEncoder();

                default:
                    return new PngBitmapEncoder();
            }
        }

        /// <summary>
        /// These extensions line up with CreateBitmapEncoder's choices, including the PNG fallback,
        /// so saved names match their content.
        /// </summary>
        private string GetFileExtension(ProgressImageFormat format)
        {
            switch (format)
            {
                case ProgressImageFormat.PNG: return ".png";
                case ProgressImageFormat.JPEG: return ".jpg";
                case ProgressImageFormat.BMP: return ".bmp";
                case ProgressImageFormat.GIF: return ".gif";
                case ProgressImageFormat.TIFF: return ".tiff";
                default: return ".png";
            }
        }

        /// <summary>
        /// Null entries are skipped, and the dictionary is emptied afterwards so it no longer holds
        /// disposed streams.
        /// </summary>
        public static void DisposeStreams(Dictionary<double, MemoryStream> streams)
        {
            if (streams == null) return;

            foreach (var stream in streams.Values)
            {
                stream?.Dispose();
            }
            streams.Clear();
        }

        /// <summary>
        /// Calls Dispose on each result and skips nulls; unlike DisposeStreams, this leaves the
        /// list's entries in place.
        /// </summary>
        public static void DisposeResults(List<ProgressImageResult> results)
        {
            if (results == null) return;

            foreach (var result in results)
            {
                result?.Dispose();
            }
        }

        /// <summary>
        /// The colour's own alpha is kept only when the setting is 0. Above that, the alpha is
        /// replaced rather than scaled, using 255 * (1 - opacity / 100) truncated to a byte: 25
        /// gives 191 and 50 gives 127.
        /// </summary>
        private Color ApplyOpacity(Color color)
        {
            if (_opacity <= 0) return color;
            if (_opacity >= 100) return Color.FromArgb(0, color.R, color.G, color.B);

            return Color.FromArgb((byte)(255 * (1 - _opacity / 100.0)), color.R, color.G, color.B);
        }

        /// <summary>
        /// Builds a brush from a colour configuration and passes every colour through ApplyOpacity.
        /// Linear directions are given in relative coordinates, which WPF brushes by default map
        /// onto the filled shape's bounding box, so Horizontal runs left to right across the ring.
        /// Types other than Solid, Linear or Radial fall back to the solid colour.
        /// </summary>
        private Brush CreateBrush(ColorConfig colorConfig, Rect bounds)
        {
            if (colorConfig.Type == GradientType.Solid)
            {
                return new SolidColorBrush(ApplyOpacity(colorConfig.SolidColor));
            }
            else if (colorConfig.Type == GradientType.Linear)
            {
                var brush = new LinearGradientBrush();

                // A direction outside these cases leaves WPF's default points, running from
                // top-left to bottom-right.
                switch (colorConfig.Direction)
                {
                    case GradientDirection.Horizontal:
                        brush.StartPoint = new Point(0, 0.5);
                        brush.EndPoint = new Point(1, 0.5);
                        break;
                    case GradientDirection.Vertical:
                        brush.StartPoint = new Point(0.5, 0);
                        brush.EndPoint = new Point(0.5, 1);
                        break;
                    case GradientDirection.Diagonal:
                        brush.StartPoint = new Point(0, 0);
                        brush.EndPoint = new Point(1, 1);
                        break;
                    case GradientDirection.ReverseDiagonal:
                        brush.StartPoint = new Point(1, 0);
                        brush.EndPoint = new Point(0, 1);
                        break;
                    case GradientDirection.Custom:
                        brush.StartPoint = colorConfig.CustomStartPoint;
                        brush.EndPoint = colorConfig.CustomEndPoint;
                        break;
                }

                foreach (var stop in colorConfig.GradientStops)
                {
                    brush.GradientStops.Add(new GradientStop(ApplyOpacity(stop.Color), stop.Offset));
                }

                return brush;
            }
            else if (colorConfig.Type == GradientType.Radial)
            {
                var brush = new RadialGradientBrush();
                brush.Center = colorConfig.RadialCenter;
                brush.RadiusX = colorConfig.RadialRadiusX;
                brush.RadiusY = colorConfig.RadialRadiusY;

                foreach (var stop in colorConfig.GradientStops)
                {
                    brush.GradientStops.Add(new GradientStop(ApplyOpacity(stop.Color), stop.Offset));
                }

                return brush;
            }

            return new SolidColorBrush(ApplyOpacity(colorConfig.SolidColor));
        }

        /// <summary>
        /// The C# remainder keeps the sign of the dividend, so negative inputs need one extra 360:
        /// -90 stays -90 after the remainder and then becomes 270. Both 720 and 360 give 0.
        /// </summary>
        private double NormalizeAngle(double angle)
        {
            angle = angle % 360;
            if (angle < 0) angle += 360;
            return angle;
        }

        /// <summary>
        /// Always writes PNG, regardless of any format setting. The file is named filename plus
        /// .png inside the output folder, which is created if absent, and FileMode.Create
        /// overwrites an existing file.
        /// </summary>
        public void GenerateProgressImage(double value, string filename)
        {
            if (!Directory.Exists(_outputFolder))
            {
                Directory.CreateDirectory(_outputFolder);
            }

            BitmapSource bitmap = CreateProgressBitmap(value);

            PngBitmapEncoder encoder = new PngBitmapEncoder();
            encoder.Frames.Add(BitmapFrame.Create(bitmap));

            using (FileStream stream = new FileStream(System.IO.Path.Combine(_outputFolder, filename + ".png"), FileMode.Create))
            {
                encoder.Save(stream);
            }
        }

        /// <summary>
        /// Routes a span to one of four drawers. A span of at least 359.99 degrees becomes a full
        /// ring, because an arc segment whose start and end points coincide cannot describe a
        /// closed circle.
        /// </summary>
        private void DrawArc(Canvas canvas, double centerX, double centerY, double startAngle, double endAngle, ColorConfig colorConfig)
        {
            if (Math.Abs(endAngle - startAngle) >= 359.99)
            {
                if (_useStripes)
                {
                    DrawStripedFullRing(canvas, centerX, centerY, colorConfig);
                }
                else
                {
                    DrawFullRing(canvas, centerX, centerY, colorConfig);
                }
                return;
            }

            if (_useStripes)
            {
                // 绘制虚线样式
                DrawStripedArc(canvas, centerX, centerY, startAngle, endAngle, colorConfig);
            }
            else
            {
                // 绘制普通弧线
                DrawSolidArc(canvas, centerX, centerY, startAngle, endAngle, colorConfig);
            }
        }

        /// <summary>
        /// With radii 100 and 80 this gives caps of radius 10, centred 90 pixels from the image
        /// centre at the two end angles.
        /// </summary>
        private void DrawRoundCaps(Canvas canvas, double centerX, double centerY, double startAngle, double endAngle, ColorConfig colorConfig)
        {
            // 计算圆角的半径（使用弧线宽度的一半）
            double capRadius = (_outerRadius - _innerRadius) / 2;

            // 计算弧线中线半径（这是圆角应该放置的位置）
            double midRadius = (_outerRadius + _innerRadius) / 2;

            // 绘制起始端的圆角
            DrawSemiCircleCap(canvas, centerX, centerY, startAngle, midRadius, capRadius, colorConfig, true);

            // 绘制结束端的圆角
            DrawSemiCircleCap(canvas, centerX, centerY, endAngle, midRadius, capRadius, colorConfig, false);
        }

        /// <summary>
        /// Draws a filled, outlined half disc whose flat side lies across the band at the given
        /// angle and whose rounded side points beyond the arc: backwards for the start cap,
        /// forwards for the end cap. Each cap therefore extends the visible arc by capRadius past
        /// its end.
        /// </summary>
        private void DrawSemiCircleCap(Canvas canvas, double centerX, double centerY, double angle,
                                      double midRadius, double capRadius, ColorConfig colorConfig, bool isStartCap)
        {
            // 修正角度计算：将数学角度系统转换为WPF的坐标系统
            double adjustedAngle = angle + 90; // 与弧线绘制保持一致

            // 计算弧线端点在中线上的位置
            double angleRad = adjustedAngle * Math.PI / 180;
            double endPointX = centerX + midRadius * Math.Cos(angleRad);
            double endPointY = centerY + midRadius * Math.Sin(angleRad);

            // 计算圆角的偏移方向（垂直于弧线方向）
            double offsetAngle;
            if (isStartCap)
            {
                // For the start cap, the half circle runs from adjustedAngle + 180 (the inner
                // edge, towards the centre) to adjustedAngle + 360 (the outer edge), bulging
                // towards smaller angles.
                offsetAngle = adjustedAngle + 180 + 90;
            }
            else
            {
                // For the end cap, the half circle runs from the outer edge at adjustedAngle to
                // the inner edge at adjustedAngle + 180, passing the forward tangent.
                offsetAngle = adjustedAngle + 90;
            }

            // 计算半圆的起始和结束角度
            double semiStartAngle = offsetAngle - 90;
            double semiEndAngle = offsetAngle + 90;

            // 计算半圆的两个端点
            double startRad = semiStartAngle * Math.PI / 180;
            double endRad = semiEndAngle * Math.PI / 180;

            double x1 = endPointX + capRadius * Math.Cos(startRad);
            double y1 = endPointY + capRadius * Math.Sin(startRad);
            double x2 = endPointX + capRadius * Math.Cos(endRad);
            double y2 = endPointY + capRadius * Math.Sin(endRad);

            // 创建圆角路径
            var capPath = new Path();
            var capGeometry = new PathGeometry();
            var capFigure = new PathFigure();

            // 从半圆的一端开始
            capFigure.StartPoint = new Point(x1, y1);

            // 绘制半圆弧
            var capSegment = new ArcSegment
            {
                Point = new Point(x2, y2),
                Size = new Size(capRadius, capRadius),
                IsLargeArc = false,
                SweepDirection = SweepDirection.Clockwise
            };
            // For an exact half circle both candidate arcs are the same size, so the clockwise
            // sweep alone decides which side the cap bulges towards.
            capFigure.Segments.Add(capSegment);

            // 连接到起始点形成封闭区域
            var connectSegment = new LineSegment { Point = new Point(x1, y1) };
            // This closing line is the cap's diameter and lies along the end edge of the arc band.
            capFigure.Segments.Add(connectSegment);

            // 闭合图形
            capFigure.IsClosed = true;
            capGeometry.Figures.Add(capFigure);

            // 设置填充
            Rect bounds = new Rect(endPointX - capRadius, endPointY - capRadius, capRadius * 2, capRadius * 2);
            capPath.Data = capGeometry;
            capPath.Fill = CreateBrush(colorConfig, bounds);
            // The cap is added after its arc, so this stroke along the diameter paints over the
            // arc's end edge.
            capPath.Stroke = CreateBrush(_borderColorConfig, bounds);
            capPath.StrokeThickness = _borderThickness;

            canvas.Children.Add(capPath);
        }

        /// <summary>
        /// Draws the span as stripes of _stripeWidth degrees separated by _stripeGap degrees, each
        /// a separate solid-coloured band segment. The pattern's phase is counted from the track's
        /// overall start angle, so a foreground drawn over the background lines up stripe for
        /// stripe.
        /// </summary>
        private void DrawStripedArc(Canvas canvas, double centerX, double centerY, double startAngle, double endAngle, ColorConfig colorConfig)
        {
            // 确保角度顺序正确
            if (endAngle < startAngle)
            {
                // For example, 300 to 60 becomes 300 to 420.
                endAngle += 360;
            }

            // 计算总角度跨度
            double totalAngle = endAngle - startAngle;

            // 如果总角度接近360度，调整结束角度避免重叠
            if (Math.Abs(totalAngle - 360) < 0.01)
            {
                endAngle -= _stripeGap; // 减去一个间隙，避免开始和结束的圆角对齐
                totalAngle = endAngle - startAngle;
            }

            // 计算相对于整体起始角度的偏移
            double relativeStart = startAngle - _startAngle;

            // 计算总周期
            double periodAngle = _stripeWidth + _stripeGap;

            // 计算第一个虚线的开始位置，使虚线图案与整体起始角度对齐
            double offset = relativeStart % periodAngle;
            if (offset < 0)
            {
                offset += periodAngle;
            }
            // Take width 10 and gap 5 (period 15) with the overall start at 60. A span starting at
            // 100 has offset 40 % 15 = 10, so the first candidate stripe is 90..100; it ends at
            // the span start and is skipped below, moving to 105. A span starting at 95 has offset
            // 5, so the candidate 90..100 overlaps it and is kept, clipped to 95..100.
            double firstStripeStart = startAngle - offset;

            // 跳过完全位于开始角度之前的虚线（部分重叠的虚线在下方裁剪）
            if (firstStripeStart + _stripeWidth <= startAngle)
            {
                firstStripeStart += periodAngle * Math.Ceiling((startAngle - firstStripeStart) / periodAngle);
            }

            // 绘制虚线
            double stripeStart = firstStripeStart;
            while (stripeStart < endAngle)
            {
                // The last stripe is cut at the span end, so the arc may finish with a partial
                // stripe.
                double stripeEnd = Math.Min(stripeStart + _stripeWidth, endAngle);

                // 计算当前虚线的渐变颜色
                double stripeStartForGradient = Math.Max(stripeStart, startAngle);
                double stripeEndForGradient = Math.Min(stripeEnd, endAngle);

                // Stripes clipped to zero width are skipped rather than drawn as empty paths.
                if (stripeEndForGradient > stripeStartForGradient)
                {
                    // Each stripe gets one flat colour sampled from the gradient, so a gradient
                    // appears stepped, with one colour per stripe.
                    Color stripeColor = CalculateStripeColor(
                        colorConfig,
                        stripeStartForGradient,
                        stripeEndForGradient,
                        startAngle,
                        totalAngle);

                    // 绘制虚线段
                    DrawSolidStripe(canvas, centerX, centerY,
                        stripeStartForGradient, stripeEndForGradient,
                        new SolidColorBrush(stripeColor));
                }

                stripeStart += periodAngle;
            }
        }

        /// <summary>
        /// Approximates a gradient along the arc rather than across the image, by expressing the
        /// stripe's centre as a fraction of this span. For example, a stripe 60..70 on a 240-degree
        /// span starting at 60 sits at 5 / 240, about 0.021. The linear direction and radial
        /// settings leave this mapping unchanged, except ReverseDiagonal, which runs it backwards.
        /// </summary>
        private Color CalculateStripeColor(ColorConfig colorConfig, double stripeStart, double stripeEnd,
                                         double overallStart, double overallTotalAngle)
        {
            if (colorConfig.Type == GradientType.Solid)
            {
                return ApplyOpacity(colorConfig.SolidColor);
            }

            // 计算当前虚线的中心点在整体角度范围中的位置（0-1）
            double stripeCenter = (stripeStart + stripeEnd) / 2;
            double position = (stripeCenter - overallStart) / overallTotalAngle;
            position = Math.Max(0, Math.Min(1, position));

            // 根据渐变类型计算位置比例
            double gradientPosition;
            if (colorConfig.Type == GradientType.Linear)
            {
                // 线性渐变：根据方向计算位置
                switch (colorConfig.Direction)
                {
                    case GradientDirection.Horizontal:
                        gradientPosition = position; // 水平方向颜色变化
                        break;
                    case GradientDirection.Vertical:
                        gradientPosition = position; // 垂直方向颜色变化
                        break;
                    case GradientDirection.Diagonal:
                        gradientPosition = position; // 对角线方向
                        break;
                    case GradientDirection.ReverseDiagonal:
                        gradientPosition = 1 - position; // 反对角线方向
                        break;
                    default:
                        gradientPosition = position;
                        break;
                }
            }
            else if (colorConfig.Type == GradientType.Radial)
            {
                // 径向渐变：从中心向外
                gradientPosition = position;
            }
            else
            {
                gradientPosition = position;
            }

            // 根据渐变停止点计算颜色
            return InterpolateGradientColor(colorConfig.GradientStops, gradientPosition);
        }

        /// <summary>
        /// Before the first stop or past the last, the end colours are used; otherwise the two
        /// neighbouring stops are blended channel by channel and truncated to bytes. Red at offset
        /// 0 to blue at offset 1, sampled at 0.25, gives red 191 and blue 63. No stops gives black
        /// without opacity applied; a single stop gives that stop's colour.
        /// </summary>
        private Color InterpolateGradientColor(List<GradientStop> gradientStops, double position)
        {
            if (gradientStops == null || gradientStops.Count == 0)
            {
                return Colors.Black;
            }

            if (gradientStops.Count == 1)
            {
                return ApplyOpacity(gradientStops[0].Color);
            }

            // 按偏移排序
            var sortedStops = gradientStops.OrderBy(s => s.Offset).ToList();

            // 位置超出范围时使用两端的颜色
            if (position <= sortedStops[0].Offset)
            {
                return ApplyOpacity(sortedStops[0].Color);
            }

            if (position >= sortedStops[sortedStops.Count - 1].Offset)
            {
                return ApplyOpacity(sortedStops[sortedStops.Count - 1].Color);
            }

            // 找到位置对应的两个颜色点
            for (int i = 0; i < sortedStops.Count - 1; i++)
            {
                var startStop = sortedStops[i];
                var endStop = sortedStops[i + 1];

                // Pairs are checked in ascending order, and a pair is reached only after position
                // has passed the earlier pair's end. Two stops at the same offset are therefore
                // never the matching pair, so the division below never has a zero width.
                if (position >= startStop.Offset && position <= endStop.Offset)
                {
                    // 计算在两个颜色点之间的插值比例
                    double localPosition = (position - startStop.Offset) / (endStop.Offset - startStop.Offset);

                    // 线性插值颜色
                    byte r = (byte)(startStop.Color.R + (endStop.Color.R - startStop.Color.R) * localPosition);
                    byte g = (byte)(startStop.Color.G + (endStop.Color.G - startStop.Color.G) * localPosition);
                    byte b = (byte)(startStop.Color.B + (endStop.Color.B - startStop.Color.B) * localPosition);
                    byte a = (byte)(startStop.Color.A + (endStop.Color.A - startStop.Color.A) * localPosition);

                    return ApplyOpacity(Color.FromArgb(a, r, g, b));
                }
            }

            // 如果没有找到，返回第一个颜色
            return ApplyOpacity(sortedStops[0].Color);
        }

        /// <summary>
        /// Uses the same band geometry as DrawSolidArc, but fills with the brush the caller
        /// supplies and never adds caps; each call draws a single stripe.
        /// </summary>
        private void DrawSolidStripe(Canvas canvas, double centerX, double centerY,
                                   double startAngle, double endAngle, Brush brush)
        {
            startAngle += 90;
            endAngle += 90;
            double startAngleRad = startAngle * Math.PI / 180;
            double endAngleRad = endAngle * Math.PI / 180;

            double x1 = centerX + _outerRadius * Math.Cos(startAngleRad);
            double y1 = centerY + _outerRadius * Math.Sin(startAngleRad);
            double x2 = centerX + _outerRadius * Math.Cos(endAngleRad);
            double y2 = centerY + _outerRadius * Math.Sin(endAngleRad);
            double x3 = centerX + _innerRadius * Math.Cos(startAngleRad);
            double y3 = centerY + _innerRadius * Math.Sin(startAngleRad);
            double x4 = centerX + _innerRadius * Math.Cos(endAngleRad);
            double y4 = centerY + _innerRadius * Math.Sin(endAngleRad);

            // As in DrawSolidArc, stripes wider than 180 degrees need the large-arc flag.
            bool isLargeArc = Math.Abs(endAngle - startAngle) > 180;

            var path = new Path();
            var pathGeometry = new PathGeometry();
            var pathFigure = new PathFigure();

            pathFigure.StartPoint = new Point(x1, y1);

            var arcSegment1 = new ArcSegment
            {
                Point = new Point(x2, y2),
                Size = new Size(_outerRadius, _outerRadius),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise
            };
            pathFigure.Segments.Add(arcSegment1);

            var lineSegment = new LineSegment { Point = new Point(x4, y4) };
            pathFigure.Segments.Add(lineSegment);

            var arcSegment2 = new ArcSegment
            {
                Point = new Point(x3, y3),
                Size = new Size(_innerRadius, _innerRadius),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Counterclockwise
            };
            pathFigure.Segments.Add(arcSegment2);

            pathFigure.IsClosed = true;
            pathGeometry.Figures.Add(pathFigure);

            path.Data = pathGeometry;
            path.Fill = brush;

            Rect bounds = new Rect(centerX - _outerRadius, centerY - _outerRadius, _outerRadius * 2, _outerRadius * 2);
            path.Stroke = CreateBrush(_borderColorConfig, bounds);
            path.StrokeThickness = _borderThickness;

            canvas.Children.Add(path);
        }

        private void DrawStripedFullRing(Canvas canvas, double centerX, double centerY, ColorConfig colorConfig)
        {
            // 对于完整圆环，我们需要特殊处理：留出一个间隙
            // 否则首尾会连接在一起

            // 计算虚线模式，使其首尾自然衔接
            double gapSize = _stripeGap; // 使用与虚线间隙相同的大小

            // 调整角度范围，留出间隙
            double adjustedStartAngle = _startAngle; // 开始角度
            // With width 10 and gap 5, 360 degrees is 24 whole periods, so from 60 the last stripe
            // ends at 415 and the final gap meets the first stripe evenly. Other periods leave an
            // uneven last stripe.
            double adjustedEndAngle = _startAngle + 360 - gapSize; // 结束角度（留出间隙）

            // 使用虚线弧线函数绘制
            DrawStripedArc(canvas, centerX, centerY, adjustedStartAngle, adjustedEndAngle, colorConfig);
        }
        /// <summary>
        /// Draws one band segment as a closed figure: the outer arc clockwise from start to end, a
        /// straight line inward, the inner arc back counterclockwise, then a close along the start
        /// edge. The +90 shift puts angle 0 at (cx, cy + r), the bottom, because WPF's y axis
        /// points down; the default start 60 lands at about (23.4, 160) on the outer edge.
        /// </summary>
        private void DrawSolidArc(Canvas canvas, double centerX, double centerY,
                                double startAngle, double endAngle, ColorConfig colorConfig)
        {
            startAngle += 90;
            endAngle += 90;
            double startAngleRad = startAngle * Math.PI / 180;
            double endAngleRad = endAngle * Math.PI / 180;

            double x1 = centerX + _outerRadius * Math.Cos(startAngleRad);
            double y1 = centerY + _outerRadius * Math.Sin(startAngleRad);
            double x2 = centerX + _outerRadius * Math.Cos(endAngleRad);
            double y2 = centerY + _outerRadius * Math.Sin(endAngleRad);
            double x3 = centerX + _innerRadius * Math.Cos(startAngleRad);
            double y3 = centerY + _innerRadius * Math.Sin(startAngleRad);
            double x4 = centerX + _innerRadius * Math.Cos(endAngleRad);
            double y4 = centerY + _innerRadius * Math.Sin(endAngleRad);

            // Two points alone do not say which of the two possible arcs is meant. Spans over 180
            // degrees need the large arc, as with the default 240-degree track (150 to 390 after
            // the shift).
            bool isLargeArc = Math.Abs(endAngle - startAngle) > 180;

            var path = new Path();
            var pathGeometry = new PathGeometry();
            var pathFigure = new PathFigure();

            pathFigure.StartPoint = new Point(x1, y1);

            var arcSegment1 = new ArcSegment
            {
                Point = new Point(x2, y2),
                Size = new Size(_outerRadius, _outerRadius),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Clockwise
            };
            pathFigure.Segments.Add(arcSegment1);

            var lineSegment = new LineSegment { Point = new Point(x4, y4) };
            pathFigure.Segments.Add(lineSegment);

            var arcSegment2 = new ArcSegment
            {
                Point = new Point(x3, y3),
                Size = new Size(_innerRadius, _innerRadius),
                IsLargeArc = isLargeArc,
                SweepDirection = SweepDirection.Counterclockwise
            };
            pathFigure.Segments.Add(arcSegment2);

            pathFigure.IsClosed = true;
            pathGeometry.Figures.Add(pathFigure);

            Rect bounds = new Rect(centerX - _outerRadius, centerY - _outerRadius, _outerRadius * 2, _outerRadius * 2);

            path.Data = pathGeometry;
            path.Fill = CreateBrush(colorConfig, bounds);
            path.Stroke = CreateBrush(_borderColorConfig, bounds);
            path.StrokeThickness = _borderThickness;

            canvas.Children.Add(path);

            // 如果是圆角样式，添加两端的圆角
            if (_capStyle == ProgressCapStyle.Round && !_useStripes)
            {
                // The 90-degree shift is undone here because DrawSemiCircleCap applies it again.
                DrawRoundCaps(canvas, centerX, centerY, startAngle - 90, endAngle - 90, colorConfig);
            }
        }

        /// <summary>
        /// Subtracting the inner disc from the outer one leaves an annulus whose hole stays
        /// transparent, and the border stroke outlines both circles.
        /// </summary>
        private void DrawFullRing(Canvas canvas, double centerX, double centerY, ColorConfig colorConfig)
        {
            var outerCircle = new EllipseGeometry(new Point(centerX, centerY), _outerRadius, _outerRadius);
            var innerCircle = new EllipseGeometry(new Point(centerX, centerY), _innerRadius, _innerRadius);
            var ringGeometry = new CombinedGeometry(GeometryCombineMode.Exclude, outerCircle, innerCircle);

            Rect bounds = new Rect(centerX - _outerRadius, centerY - _outerRadius, _outerRadius * 2, _outerRadius * 2);

            var ringPath = new Path
            {
                Fill = CreateBrush(colorConfig, bounds),
                Stroke = CreateBrush(_borderColorConfig, bounds),
                StrokeThickness = _borderThickness,
                Data = ringGeometry
            };

            canvas.Children.Add(ringPath);
        }

        /// <summary>
        /// Writes one PNG per whole step from the minimum up to the maximum inclusive, whatever
        /// step the other batch methods use: min 0.5 and max 3 produce 0.5, 1.5 and 2.5. The count
        /// is the number of files written, and an exception from a write ends the loop and
        /// propagates.
        /// </summary>
        public int GenerateAllProgressImages(string filenamePrefix = "progress_")
        {
            if (!Directory.Exists(_outputFolder))
            {
                Directory.CreateDirectory(_outputFolder);
            }

            int count = 0;

            for (double value = _minValue; value <= _maxValue; value++)
            {
                GenerateProgressImage(value, $"{filenamePrefix}{value}");
                count++;
            }

            return count;
        }

        /// <summary>
        /// Replaces the foreground with a linear gradient that ColorConfig.CreateLinearGradient
        /// builds from colour and offset pairs; in striped mode the gradient is sampled along the
        /// arc instead.
        /// </summary>
        public ArcProgressGenerator SetForegroundLinearGradient(GradientDirection direction,
            params (Color Color, double Offset)[] colors)
        {
            _foregroundColorConfig = ColorConfig.CreateLinearGradient(direction, colors);
            return this;
        }

        public ArcProgressGenerator SetBackgroundLinearGradient(GradientDirection direction,
            params (Color Color, double Offset)[] colors)
        {
            _backgroundColorConfig = ColorConfig.CreateLinearGradient(direction, colors);
            return this;
        }

        public ArcProgressGenerator SetTextLinearGradient(GradientDirection direction,
            params (Color Color, double Offset)[] colors)
        {
            _textColorConfig = ColorConfig.CreateLinearGradient(direction, colors);
            return this;
        }

        /// <summary>
        /// CreateBrush copies the centre and radii straight into a RadialGradientBrush, whose
        /// default units are relative to the filled shape's bounds.
        /// </summary>
        public ArcProgressGenerator SetForegroundRadialGradient(Point center, double radiusX, double radiusY,
            params (Color Color, double Offset)[] colors)
        {
            _foregroundColorConfig = ColorConfig.CreateRadialGradient(center, radiusX, radiusY, colors);
            return this;
        }

        public ArcProgressGenerator SetBackgroundRadialGradient(Point center, double radiusX, double radiusY,
            params (Color Color, double Offset)[] colors)
        {
            _backgroundColorConfig = ColorConfig.CreateRadialGradient(center, radiusX, radiusY, colors);
            return this;
        }
    }
}
