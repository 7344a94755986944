/*
 * Adds an AutoToolTip attached property that, on a TextBlock, shows the full text as a tooltip
 * only when it is wider than the block's space inside its padding. Setting the property hooks
 * Loaded, Unloaded and SizeChanged plus a text watcher, and each of these calls UpdateToolTip to
 * measure the text again.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;

namespace TalreNia.Controls
{
    public static class TextBlockExtensions
    {
        public static readonly DependencyProperty AutoToolTipProperty =
            DependencyProperty.RegisterAttached(
                "AutoToolTip",
                typeof(bool),
                typeof(TextBlockExtensions),
                new PropertyMetadata(false, OnAutoToolTipChanged));

        public static bool GetAutoToolTip(DependencyObject obj)
        {
            return (bool)obj.GetValue(AutoToolTipProperty);
        }

        public static void SetAutoToolTip(DependencyObject obj, bool value)
        {
            obj.SetValue(AutoToolTipProperty, value);
        }

        /// <summary>
        /// Only TextBlock targets are hooked, and other element types are ignored.
        /// </summary>
        private static void OnAutoToolTipChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is TextBlock textBlock)
            {
                // Width is only known after layout, so the check runs once on load and again on
                // every resize or text change while loaded.
                EventHandler onTextChanged = (s, args) => UpdateToolTip(textBlock);
                // TextBlock has no text-changed event, so a property descriptor watches
                // TextProperty instead.
                var textDescriptor = DependencyPropertyDescriptor.FromProperty(TextBlock.TextProperty, typeof(TextBlock));
                textBlock.Loaded += (s, args) =>
                {
                    // Removing before adding keeps repeated Loaded events from registering the
                    // watcher twice.
                    textDescriptor.RemoveValueChanged(textBlock, onTextChanged);
                    textDescriptor.AddValueChanged(textBlock, onTextChanged);
                    UpdateToolTip(textBlock);
                };
                // The text watcher is detached while the block is out of the tree and attached
                // again on the next Loaded.
                textBlock.Unloaded += (s, args) => textDescriptor.RemoveValueChanged(textBlock, onTextChanged);
                textBlock.SizeChanged += (s, args) => UpdateToolTip(textBlock);
            }
        }

        private static void UpdateToolTip(TextBlock textBlock)
        {
            // Empty or null text clears any tooltip.
            if (string.IsNullOrEmpty(textBlock.Text))
            {
                textBlock.ToolTip = null;
                return;
            }

            // 创建和TextBlock一样的排版配置
            var typeface = new Typeface(
                textBlock.FontFamily,
                textBlock.FontStyle,
                textBlock.FontWeight,
                textBlock.FontStretch
            );

            // It uses the block's own font settings, and with no maximum width set, Width is the
            // full width of the text on a single line.
            var formattedText = new FormattedText(
                textBlock.Text,
                System.Globalization.CultureInfo.CurrentCulture,
                textBlock.FlowDirection,
                typeface,
                textBlock.FontSize,
                textBlock.Foreground,
                new NumberSubstitution(),
                TextFormattingMode.Display
            );

            // 计算可用宽度（扣除Padding）
            double availableWidth = Math.Max(0d, textBlock.ActualWidth - (textBlock.Padding.Left + textBlock.Padding.Right));

            // 显示条件：文本实际宽度 > 可用宽度
            bool needToolTip = formattedText.Width > availableWidth;

            // With ActualWidth 120 and padding 5+5, the space is 110: text measuring 130 gets a
            // tooltip, and text measuring 100 gets none. Math.Max keeps the space from going below
            // zero when the padding is wider than the block.
            textBlock.ToolTip = needToolTip ? textBlock.Text : null;
        }
    }
}
