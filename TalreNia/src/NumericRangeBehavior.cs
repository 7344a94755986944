/*
 * Colors a TextBox border red whenever its text is not an integer within the attached
 * MinValue..MaxValue range, and rejects pastes that would produce such text. Enabling
 * EnableNumericRange attaches TextChanged and Loaded handlers, which both call
 * CheckValueAndUpdateBorder, plus a paste handler; disabling removes all three. Typed characters
 * are not blocked, so a non-numeric or out-of-range value can still be entered and is only
 * flagged. MinValue and MaxValue have no change callback, so the border is re-evaluated only on
 * the next text change or load.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalreNia.Controls
{
    public static class NumericRangeBehavior
    {
        #region 注册属性
        public static readonly DependencyProperty EnableNumericRangeProperty = DependencyProperty.RegisterAttached(
        "EnableNumericRange",
        typeof(bool),
        typeof(NumericRangeBehavior),
        new PropertyMetadata(false, OnEnableNumericRangeChanged));

        /// <summary>
        /// MinValue defaults to 0 and MaxValue to 100, and the two are never checked against each
        /// other; if MinValue exceeds MaxValue, every number is flagged.
        /// </summary>
        public static readonly DependencyProperty MinValueProperty = DependencyProperty.RegisterAttached(
            "MinValue",
            typeof(int),
            typeof(NumericRangeBehavior),
            new PropertyMetadata(0));

        public static readonly DependencyProperty MaxValueProperty = DependencyProperty.RegisterAttached(
            "MaxValue",
            typeof(int),
            typeof(NumericRangeBehavior),
            new PropertyMetadata(100));
        #endregion

        #region 公开的访问器 获取和设置属性值
        /// <summary>
        /// 获取是否开启验证
        /// </summary>
        public static bool GetEnableNumericRange(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableNumericRangeProperty);
        }

        public static void SetEnableNumericRange(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableNumericRangeProperty, value);
        }
        /// <summary>
        /// 获取最小值
        /// </summary>
        public static int GetMinValue(DependencyObject obj)
        {
            return (int)obj.GetValue(MinValueProperty);
        }

        public static void SetMinValue(DependencyObject obj, int value)
        {
            obj.SetValue(MinValueProperty, value);
        }
        /// <summary>
        /// 获取最大值
        /// </summary>
        public static int GetMaxValue(DependencyObject obj)
        {
            return (int)obj.GetValue(MaxValueProperty);
        }

        public static void SetMaxValue(DependencyObject obj, int value)
        {
            obj.SetValue(MaxValueProperty, value);
        }
        #endregion

        /// <summary>
        /// 开启或关闭数值范围验证.
        /// </summary>
        private static void OnEnableNumericRangeChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            // Non-TextBox targets keep the property value but get no handlers.
            if (textBox != null)
            {
                if ((bool)e.NewValue)
                {
                    textBox.TextChanged += TextBox_TextChanged;
                    // Loaded runs the check again, so text already present when the box appears
                    // gets the right border, not only later edits.
                    textBox.Loaded += TextBox_Loaded;
                    //监听复制粘帖，禁止粘帖非法字符
                    DataObject.AddPastingHandler(textBox, OnPaste);
                }
                else
                {
                    textBox.TextChanged -= TextBox_TextChanged;
                    textBox.Loaded -= TextBox_Loaded;
                    //监听复制粘帖，禁止粘帖非法字符
                    DataObject.RemovePastingHandler(textBox, OnPaste);
                }
            }
        }

        /// <summary>
        /// 处理文本改变.
        /// </summary>
        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                CheckValueAndUpdateBorder(textBox);
            }
        }

        /// <summary>
        /// 处理文本加载.
        /// </summary>
        private static void TextBox_Loaded(object sender, RoutedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                CheckValueAndUpdateBorder(textBox);
            }
        }

        /// <summary>
        /// 检查值并更新边框.
        /// 先判断是否为数字，再判断是否越界
        /// </summary>
        private static void CheckValueAndUpdateBorder(TextBox textBox)
        {
            // int.TryParse with default settings accepts a leading sign and surrounding white
            // space. It rejects empty text, decimals and values beyond the int range, so "", "1.5"
            // and "99999999999" all take the red branch.
            if (int.TryParse(textBox.Text, out int number))
            {
                int minValue = GetMinValue(textBox);
                int maxValue = GetMaxValue(textBox);

                if (number < minValue || number > maxValue)
                {
                    //越界
                    SolidColorBrush redSolidColorBrush = new SolidColorBrush(Colors.Red);
                    textBox.BorderBrush = redSolidColorBrush;
                }
                else
                {
                    //正常范围内
                    SolidColorBrush normalSolidColorBrush = new SolidColorBrush(Color.FromRgb(0xB4, 0xB1, 0xB1));
                    // The in-range border is a fixed gray (180, 177, 177), which replaces whatever
                    // BorderBrush the box had before.
                    textBox.BorderBrush = normalSolidColorBrush;
                }
            }
            else
            {
                //非数字
                SolidColorBrush redSolidColorBrush = new SolidColorBrush(Colors.Red);
                textBox.BorderBrush = redSolidColorBrush;
            }
        }

        /// <summary>
        /// 监听复制粘帖，禁止粘帖非法字符
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                if (e.DataObject.GetDataPresent(DataFormats.Text))
                {
                    // GetFutureText merges the clipboard text into the current text, and the
                    // checks below run on that merged result rather than on the clipboard text
                    // alone.
                    string text = (string)e.DataObject.GetData(DataFormats.Text);

                    //如果不是数字
                    if (!int.TryParse(GetFutureText(textBox, text), out int number))
                    {
                        e.CancelCommand();
                        return;
                    }

                    int minValue = GetMinValue(textBox);
                    int maxValue = GetMaxValue(textBox);

                    //如果超出范围
                    if (number < minValue || number > maxValue)
                    {
                        // With the default range, pasting "5" into "12" with the caret at 1 gives
                        // "152", which is above 100 and is cancelled.
                        e.CancelCommand();
                        return;
                    }
                }
                else
                {
                    // Data with no text format, such as an image, is refused.
                    e.CancelCommand();
                }
            }
        }

        /// <summary>
        /// 用户输入完成后的最终文本
        /// </summary>
        /// <param name="textBox"></param>
        /// <param name="newText"></param>
        /// <returns></returns>
        private static string GetFutureText(TextBox textBox, string newText)
        {
            if (textBox.SelectionLength > 0)
            {
                // The selected span is cut first and the new text goes in where the span began,
                // matching what a paste over a selection produces.
                return textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength).Insert(textBox.SelectionStart, newText);
            }
            else
            {
                // With no selection the text goes in at the caret, so pasting "3" into "12" with
                // the caret at 0 gives "312".
                return textBox.Text.Insert(textBox.CaretIndex, newText);
            }
        }
    }
}
