/*
 * Edits an int Value as uppercase hexadecimal in an inner TextBox, zero-padded to the hex length
 * of the longer of MinValue and MaxValue. Typed characters, spaces and pastes are screened first.
 * TextChanged then strips stray characters, truncates and uppercases the text, and defers parsing
 * through the Dispatcher to set Value and pick the border brush. Outside Value changes come back
 * through OnValueChanged, which pads the text unless the focused text already parses to that
 * number. isUpdatingFromValue marks the control's own text writes so the text handlers skip them.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace TalreNia.Controls
{
    public partial class HexadecimalTextBox1 : UserControl
    {
        /// <summary>
        /// Anchored, so a string matches only when it is non-empty and every character is a hex
        /// digit of either case; it screens typed text and pastes.
        /// </summary>
        private static readonly Regex HexRegex = new(@"^[0-9A-Fa-f]+$");

        /// <summary>
        /// Copied onto the inner TextBox's BorderThickness by OnInternalBorderThicknessChanged;
        /// defaults to zero.
        /// </summary>
        public static readonly DependencyProperty InternalBorderThicknessProperty =
            DependencyProperty.Register(
                nameof(InternalBorderThickness),
                typeof(Thickness),
                typeof(HexadecimalTextBox1),
                new PropertyMetadata(new Thickness(0), OnInternalBorderThicknessChanged));

        /// <summary>
        /// The number being edited; every change runs OnValueChanged.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register(
                nameof(Value),
                typeof(int),
                typeof(HexadecimalTextBox1),
                new PropertyMetadata(0, OnValueChanged));

        /// <summary>
        /// Lower bound. With MaxValue it sets the digit width and the in-range test that picks the
        /// border brush; typed values outside the range are still stored in Value but get a red
        /// border.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register(
                nameof(MinValue),
                typeof(int),
                typeof(HexadecimalTextBox1),
                new PropertyMetadata(0, OnMinMaxValueChanged));

        /// <summary>
        /// Defaults to int.MaxValue, whose hex form 7FFFFFFF gives the default width of eight
        /// digits.
        /// </summary>
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register(
                nameof(MaxValue),
                typeof(int),
                typeof(HexadecimalTextBox1),
                new PropertyMetadata(int.MaxValue, OnMinMaxValueChanged));

        /// <summary>
        /// The control sets this to DefaultBorderBrush when the value is in range and to red when
        /// the text is empty or out of range; each change is copied to the inner TextBox's
        /// BorderBrush.
        /// </summary>
        public static readonly DependencyProperty ErrorBorderBrushProperty =
            DependencyProperty.Register(
                nameof(ErrorBorderBrush),
                typeof(Brush),
                typeof(HexadecimalTextBox1),
                new PropertyMetadata(null, OnErrorBorderBrushChanged));

        /// <summary>
        /// Bubbles after Value changes, whether the text was reformatted or the user typed it.
        /// </summary>
        public static readonly RoutedEvent ValueChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(ValueChanged),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(HexadecimalTextBox1));

        /// <summary>
        /// Bubbles whenever the control re-evaluates ErrorBorderBrush, even if the brush stayed the
        /// same.
        /// </summary>
        public static readonly RoutedEvent BorderColorChangedEvent =
            EventManager.RegisterRoutedEvent(
                nameof(BorderColorChanged),
                RoutingStrategy.Bubble,
                typeof(RoutedEventHandler),
                typeof(HexadecimalTextBox1));

        private static readonly Brush DefaultBorderBrush = new SolidColorBrush(Color.FromRgb(180, 177, 177));

        /// <summary>
        /// True only while OnValueChanged writes the text itself; UpdateDisplay and
        /// TextBox_TextChanged return early while it is set, so that write is neither reformatted
        /// nor parsed again.
        /// </summary>
        private bool isUpdatingFromValue = false;
        /// <summary>
        /// Number of hex digits shown and the most the user may type; the constructor replaces this
        /// start value through CalculateDisplayLength.
        /// </summary>
        private int _displayLength = 4; // 初始默认值

        public Thickness InternalBorderThickness
        {
            get { return (Thickness)GetValue(InternalBorderThicknessProperty); }
            set { SetValue(InternalBorderThicknessProperty, value); }
        }

        public int Value
        {
            get { return (int)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public int MinValue
        {
            get { return (int)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public int MaxValue
        {
            get { return (int)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public Brush ErrorBorderBrush
        {
            get { return (Brush)GetValue(ErrorBorderBrushProperty); }
            set { SetValue(ErrorBorderBrushProperty, value); }
        }

        public HexadecimalTextBox1()
        {
            // Must run first, because textBox, which every handler below uses, is created here.
            InitializeComponent();

            // 初始化后设置默认位数（根据MinValue和MaxValue计算）
            MinValue = 0; // 默认最小值
            // Both assignments equal the registered defaults, so WPF raises no change callback for
            // them; the width is therefore recomputed explicitly on the next line.
            MaxValue = int.MaxValue; // 默认最大值
            _displayLength = CalculateDisplayLength();//根据默认值重新计算位数
            // Writes the padded text ("00000000" for Value 0 and width 8) before
            // TextBox_TextChanged is attached below, so this first write is neither filtered nor
            // parsed.
            UpdateDisplay(); // 立即应用初始格式（大写补零）

            // 挂载事件
            textBox.PreviewTextInput += TextBox_PreviewTextInput;
            textBox.PreviewKeyDown += TextBox_PreviewKeyDown;
            textBox.TextChanged += TextBox_TextChanged;
            DataObject.AddPastingHandler(textBox, OnPaste);
            // Turns off the input method editor for the inner box, so input arrives as plain
            // characters for the preview handlers to check.
            System.Windows.Input.InputMethod.SetIsInputMethodEnabled(textBox, false);
        }

        // 根据 MinValue/MaxValue 计算显示位数
        private int CalculateDisplayLength()
        {
            // Example: MinValue 0 gives "0" (length 1) and MaxValue 255 gives "FF" (length 2), so
            // the width is 2; a negative bound formats as eight hex digits.
            int minLen = MinValue.ToString("X").Length; // 转换为大写16进制后的长度
            int maxLen = MaxValue.ToString("X").Length;
            return Math.Max(minLen, maxLen); // 取较大的长度（更新控件位数）
        }

        // 统一格式化显示（大写+按_displayLength补零）
        private void UpdateDisplay()
        {
            // Skipped while OnValueChanged writes the text, since that path formats it itself.
            // Example: Value 10 with width 4 becomes "000A".
            if (isUpdatingFromValue) return;

            // 计算当前MinValue和MaxValue需要的最小位数
            _displayLength = CalculateDisplayLength();

            // 格式：大写(X) + 补零到_displayLength位
            textBox.Text = Value.ToString($"X{_displayLength}");
        }

        // 预览输入：限制输入字符为16进制
        private void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            if (sender is not TextBox textBox) return;

            // 限制输入长度（不超过当前需要的最大位数）
            if (textBox.Text.Length - textBox.SelectedText.Length + e.Text.Length > _displayLength)
            {
                // Counts the length the text would have once the typed text replaces the
                // selection. With width 4, text "00FF" and nothing selected, one more character
                // gives 4 - 0 + 1 = 5 and is refused, so a full box needs a selection or deletion
                // first.
                e.Handled = true;
                return;
            }

            // 过滤空格和非16进制字符
            if (e.Text.Contains(" ") || !HexRegex.IsMatch(e.Text))
            {
                // Refuses spaces and non-hex characters; lower-case letters pass and are
                // uppercased later in TextChanged.
                e.Handled = true;
            }
        }

        // 禁用空格键
        private void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // A WPF TextBox does not deliver the space key through PreviewTextInput, so it is also
            // blocked at key-down.
            if (e.Key == Key.Space) e.Handled = true;
        }

        // 文本变化：过滤字符后更新Value
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text written by OnValueChanged is already formatted and must not queue another
            // parse.
            if (isUpdatingFromValue) return;

            if (sender is TextBox textBox)
            {
                string original = textBox.Text;
                // Caret position before any correction, used to place the caret again after
                // filtering.
                int cursor = textBox.SelectionStart;

                // 输入框为空：标红
                if (string.IsNullOrEmpty(original))
                {
                    // An empty box leaves Value unchanged and only flags the border; no deferred
                    // parse is queued.
                    ErrorBorderBrush = Brushes.Red;
                    RaiseBorderColorChanged();
                    return;
                }

                // 过滤字符并统一转大写（确保输入过程中始终大写）
                string filtered = FilterAndFormatText(original);

                // 过滤后内容不同：修正文本和光标位置（不补零）
                if (original != filtered)
                {
                    // Assigning the filtered text raises TextChanged again. That nested pass finds
                    // nothing left to filter and queues its own deferred update. Both queued
                    // updates read the box's text when they run, so they parse the same result.
                    int newCursor = CalculateNewCursorPosition(original, filtered, cursor);
                    textBox.Text = filtered;
                    // Clamped so the caret never lands past the end of the shorter filtered text.
                    textBox.SelectionStart = Math.Max(0, Math.Min(newCursor, filtered.Length));
                }

                // Parsing waits at Input priority until the current text-change handling finishes;
                // the callback reads textBox.Text when it runs, not the text seen here.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    //只更新Value，不触发补零
                    UpdateValueAndBorderFromText(textBox);
                }), DispatcherPriority.Input);
            }
        }

        // 过滤字符：只保留16进制字符并转为大写，超出位数时截断
        private string FilterAndFormatText(string input)
        {
            // 1. 过滤字符：只允许0-9、A-F、a-f，其他字符删除（包括空格、G等非16进制字符）
            string filtered = Regex.Replace(input, "[^0-9A-Fa-f]", "");

            // 2. 超出显示位数时截断
            if (filtered.Length > _displayLength)
            {
                // Example: width 4 and text "12g345" filters to "12345" and is cut to "1234"
                // before uppercasing.
                filtered = filtered.Substring(0, _displayLength);
            }

            // 3. 转大写
            return filtered.ToUpper();
        }
        // 计算输入后的新光标位置（忽略非16进制字符，按有效字符计数）
        private int CalculateNewCursorPosition(string originalText, string newText, int originalCursorPos)
        {
            // 1. 边界：原文本无变化，光标不动
            if (originalText == newText)
                return originalCursorPos;

            // 2. 计算原光标前的「有效16进制字符数」（忽略空格/G等非16进制字符）
            int validCharCount = 0;
            // 限制原光标位置不超过原文本长度（避免越界）
            int adjustedOriginalCursor = Math.Min(originalCursorPos, originalText.Length);
            // Counts only the hex digits before the caret, because the non-hex characters there
            // are about to be removed.
            for (int i = 0; i < adjustedOriginalCursor; i++)
            {
                // 只统计16进制字符，非16进制字符不计数
                if (IsValidHexChar(originalText[i]))
                {
                    validCharCount++;
                }
            }

            // 3. 在新文本中找：第 validCharCount 个有效字符后的位置（即新光标位置）
            int newCursorPos = 0;
            int currentCount = 0;
            // Every character of newText is a hex digit, so this loop returns the smaller of
            // validCharCount and newText.Length. Example: "1G2" with the caret at 3 has two hex
            // digits before it, giving position 2 in "12".
            for (int i = 0; i < newText.Length; i++)
            {
                // 达到目标有效字符数，结束循环
                if (currentCount >= validCharCount)
                    break;

                newCursorPos++;
                currentCount++; // 新文本中每个字符都是16进制，直接计数
            }

            return newCursorPos;
        }

        // 辅助方法：判断是否为16进制字符（0-9、A-F、a-f）
        private bool IsValidHexChar(char c)
        {
            // Same ASCII ranges as the regex class used for filtering.
            return (c >= '0' && c <= '9') || (c >= 'A' && c <= 'F') || (c >= 'a' && c <= 'f');
        }

        // 仅更新Value和边框颜色（不修改显示内容）（不触发补零）
        private void UpdateValueAndBorderFromText(TextBox textBox)
        {
            // 空值处理：标红
            if (string.IsNullOrEmpty(textBox.Text))
            {
                ErrorBorderBrush = Brushes.Red;
                RaiseBorderColorChanged();
                return;
            }

            // 解析16进制
            if (TryParseHex(textBox.Text, out int val))
            {
                //只在值实际改变时更新Value
                if (Value != val)
                {
                    // Runs OnValueChanged. When the box is focused and its text parses to val,
                    // that callback only raises ValueChanged, so partial input such as "A" stays
                    // unpadded; otherwise the text is reformatted.
                    Value = val;
                }

                // 边框颜色：根据范围判断（恢复默认色或标红）
                if (val >= MinValue && val <= MaxValue)
                    ErrorBorderBrush = DefaultBorderBrush;
                else
                    ErrorBorderBrush = Brushes.Red;
            }
            else
            {
                //解析失败时恢复显示
                UpdateDisplay();
            }

            // Raised after either parse outcome; on failure, UpdateDisplay has first rewritten the
            // text from the current Value.
            RaiseBorderColorChanged();
        }

        // 外部Value变化：同步显示（补零+大写）（输入框有焦点时不触发）
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs for every Value change: bindings, code, the clamp in OnMinMaxValueChanged, or
            // the user's own typing.
            if (d is HexadecimalTextBox1 ctrl && ctrl.textBox != null)
            {
                // 避免自身更新时触发循环
                if (ctrl.isUpdatingFromValue) return;

                // 核心条件：如果有焦点且文本已表示该值（用户输入），不执行自动格式化，只通知值变化
                if (ctrl.textBox.IsFocused && ctrl.TryParseHex(ctrl.textBox.Text, out int typed) && typed == ctrl.Value)
                {
                    // The text already means this value, so padding it now would rewrite partial
                    // input and move the caret; only the event is raised.
                    ctrl.RaiseValueChangedEvent();
                    return;
                }

                // Set before writing Text so TextBox_TextChanged and UpdateDisplay ignore this
                // write; the finally block clears it even if a handler throws.
                ctrl.isUpdatingFromValue = true;
                try
                {
                    ctrl._displayLength = ctrl.CalculateDisplayLength();
                    // Width comes from the current bounds. Example: Value 0x1A with bounds 0 to
                    // 0xFFF formats as "01A".
                    string formatted = ctrl.Value.ToString($"X{ctrl._displayLength}");
                    // 只在文本不同时更新（避免光标跳转）
                    if (ctrl.textBox.Text != formatted)
                    {
                        // Comparing first leaves the text and caret alone when the text is already
                        // formatted.
                        ctrl.textBox.Text = formatted;
                    }

                    // 更新边框颜色
                    if (ctrl.Value >= ctrl.MinValue && ctrl.Value <= ctrl.MaxValue)
                        ctrl.ErrorBorderBrush = DefaultBorderBrush;
                    else
                        ctrl.ErrorBorderBrush = Brushes.Red;
                    // Values set from outside are not clamped here, only flagged with a red border
                    // when outside MinValue and MaxValue.
                    ctrl.RaiseBorderColorChanged();
                    // ValueChanged is raised here for changes that reformat the text. Changes made
                    // by typing while focused raise it above without reformatting.
                    ctrl.RaiseValueChangedEvent();
                }
                finally
                {
                    ctrl.isUpdatingFromValue = false;
                }
            }
        }

        // 触发ValueChanged事件
        private void RaiseValueChangedEvent()
        {
            var eventArgs = new RoutedEventArgs(ValueChangedEvent);
            RaiseEvent(eventArgs);
        }

        // 触发BorderColorChanged事件
        private void RaiseBorderColorChanged()
        {
            var eventArgs = new RoutedEventArgs(BorderColorChangedEvent);
            RaiseEvent(eventArgs);
        }

        // 解析16进制
        private bool TryParseHex(string hexText, out int value)
        {
            // NumberStyles.HexNumber takes bare hex digits with no 0x prefix; empty or unparsable
            // text returns false with value 0.
            value = 0;
            if (string.IsNullOrEmpty(hexText)) return false;
            try
            {
                value = int.Parse(hexText, System.Globalization.NumberStyles.HexNumber);
                return true;
            }
            catch (FormatException)
            {
                return false;
            }
        }

        // 粘贴处理：过滤非16进制字符 + 长度限制（兼容小写）
        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            // Only text data is handled here; other formats go on to the default paste.
            if (sender is TextBox textBox && e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string pasteText = e.DataObject.GetData(DataFormats.Text) as string;
                // 先过滤非16进制字符
                string filtered = Regex.Replace(pasteText, "[^0-9A-Fa-f]", "");

                // 粘贴为空
                if (string.IsNullOrWhiteSpace(filtered))
                {
                    // Nothing hex is left to paste, so the paste is cancelled.
                    e.CancelCommand();
                    return;
                }

                // 二次校验（防止极端情况）
                if (!HexRegex.IsMatch(filtered))
                {
                    e.CancelCommand();
                    return;
                }

                // 粘贴内容超出位数：截断
                if (textBox.Text.Length - textBox.SelectionLength + filtered.Length > _displayLength)
                {
                    // Example: width 4, text "12" with nothing selected, pasting "ABCD" gives 2 -
                    // 0 + 4 = 6 > 4, so only the first 4 - 2 = 2 characters "AB" are kept; with no
                    // room left the paste is cancelled.
                    int allowableLength = _displayLength - (textBox.Text.Length - textBox.SelectionLength);
                    if (allowableLength > 0)
                    {
                        filtered = filtered.Substring(0, allowableLength);
                    }
                    else
                    {
                        e.CancelCommand();
                        return;
                    }
                }

                // Inserts the filtered text in place of the selection, which raises TextChanged
                // for uppercasing and parsing; CancelCommand then stops the default paste from
                // also inserting the raw clipboard text.
                textBox.SelectedText = filtered;
                e.CancelCommand();
            }
        }

        public event RoutedEventHandler ValueChanged
        {
            add { AddHandler(ValueChangedEvent, value); }
            remove { RemoveHandler(ValueChangedEvent, value); }
        }

        public event RoutedEventHandler BorderColorChanged
        {
            add { AddHandler(BorderColorChangedEvent, value); }
            remove { RemoveHandler(BorderColorChangedEvent, value); }
        }
        private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {

            if (sender is TextBox textBox)
            {
                // Double-click selects the whole text, and the event is marked handled so it goes
                // no further.
                textBox.SelectAll();
                e.Handled = true;
            }
            
        }

        private static void OnInternalBorderThicknessChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is HexadecimalTextBox1 ctrl && ctrl.textBox != null)
            {
                ctrl.textBox.BorderThickness = (Thickness)e.NewValue;
            }
        }

        /// <summary>
        /// Shared by MinValue and MaxValue; e.Property tells which one changed.
        /// </summary>
        private static void OnMinMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is HexadecimalTextBox1 ctrl)
            {
                // 验证范围（最小>最大时自动修正）
                if ((int)e.NewValue > ctrl.MaxValue && e.Property == MinValueProperty)
                {
                    // Raising MinValue above MaxValue pulls it back to MaxValue; this assignment
                    // re-enters the callback before the outer call goes on. The next branch
                    // handles lowering MaxValue below MinValue the same way.
                    ctrl.MinValue = ctrl.MaxValue;
                }
                else if ((int)e.NewValue < ctrl.MinValue && e.Property == MaxValueProperty)
                {
                    ctrl.MaxValue = ctrl.MinValue;
                }

                // 修正当前值到新范围
                ctrl.Value = Math.Max(ctrl.MinValue, Math.Min(ctrl.Value, ctrl.MaxValue));

                //重新计算显示位数
                ctrl._displayLength = ctrl.CalculateDisplayLength();

                // 刷新显示
                if (!string.IsNullOrEmpty(ctrl.textBox.Text))
                {
                    // Example: bounds 0 to 0xFFF with Value 0x1234 clamp Value to 0xFFF and the
                    // width to 3, giving "FFF"; an empty box is left empty.
                    ctrl.UpdateDisplay(); // 统一调用格式化
                }
            }
        }

        private static void OnErrorBorderBrushChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is HexadecimalTextBox1 ctrl && ctrl.textBox != null)
            {
                ctrl.textBox.BorderBrush = (Brush)e.NewValue;
            }
        }
    }
}
