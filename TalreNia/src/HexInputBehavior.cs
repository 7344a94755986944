/*
 * Limits a TextBox to at most four hexadecimal digits once the EnableHexInput attached property is
 * set to true. PreviewTextInput screens typed characters, PreviewKeyDown blocks the space key, and
 * the paste handler refuses clipboard text that holds no hex digit. TextChanged then strips
 * everything else and trims to four characters, which also covers text that arrives by other
 * routes. Turning the property off detaches the same static handlers and turns the input method
 * back on.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace TalreNia.Controls
{
    public static class HexInputBehavior
    {
        /// <summary>
        /// Matches one or more hex digits and nothing else, so an empty string fails.
        /// </summary>
        private static readonly Regex HexRegex = new Regex("^[0-9A-Fa-f]+$");

        public static readonly DependencyProperty EnableHexInputProperty =
            DependencyProperty.RegisterAttached("EnableHexInput", typeof(bool), typeof(HexInputBehavior), new PropertyMetadata(false, OnEnableHexInputChanged));

        public static bool GetEnableHexInput(DependencyObject obj)
        {
            return (bool)obj.GetValue(EnableHexInputProperty);
        }

        public static void SetEnableHexInput(DependencyObject obj, bool value)
        {
            obj.SetValue(EnableHexInputProperty, value);
        }

        private static void OnEnableHexInputChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var textBox = d as TextBox;
            // Only TextBox targets get handlers; on any other element the property is stored but
            // has no effect.
            if (textBox != null)
            {
                // WPF calls this only when the value actually changes, so setting true twice does
                // not attach the handlers twice.
                if ((bool)e.NewValue)
                {
                    textBox.PreviewTextInput += TextBox_PreviewTextInput;
                    DataObject.AddPastingHandler(textBox, OnPaste);
                    textBox.TextChanged += TextBox_TextChanged; // 处理输入法输入
                    textBox.PreviewKeyDown += TextBox_PreviewKeyDown; // 捕获空格键
                    InputMethod.SetIsInputMethodEnabled(textBox, false); // 禁用输入法
                }
                else
                {
                    textBox.PreviewTextInput -= TextBox_PreviewTextInput;
                    DataObject.RemovePastingHandler(textBox, OnPaste);
                    textBox.TextChanged -= TextBox_TextChanged;
                    textBox.PreviewKeyDown -= TextBox_PreviewKeyDown;
                    InputMethod.SetIsInputMethodEnabled(textBox, true); // 恢复输入法支持
                }
            }
        }

        private static void TextBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            var textBox = sender as TextBox;

            // 检查 ASCII 空格键（会出现连续输入的空格键，通过输入源本地语言输入的空格键过滤不掉）
            if (e.Text.Contains(" "))
            {
                e.Handled = true;
                return;
            }

            // The whole composition is tested, so any chunk containing a non-hex character such as
            // "G" is dropped entirely.
            if (!HexRegex.IsMatch(e.Text))
            {
                e.Handled = true;
                return;
            }

            if (textBox != null)
            {
                // 计算预计输入后的文本长度
                string futureText;
                // Only the resulting length matters here, so the new text is appended rather than
                // inserted at the caret. With "ABCD" and "BC" selected, typing "E" yields length 3
                // and is allowed; with no selection the same key would make 5 and is blocked.
                if (textBox.SelectionLength > 0)
                {
                    futureText = textBox.Text.Remove(textBox.SelectionStart, textBox.SelectionLength) + e.Text;
                }
                else
                {
                    futureText = textBox.Text + e.Text;
                }

                // 检查预计输入后的文本长度
                if (futureText.Length > 4)
                {
                    e.Handled = true;
                }
            }
        }

        private static void TextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // 捕获并禁用空格键
            if (e.Key == Key.Space)
            {
                e.Handled = true;
            }
        }

        private static void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            if (sender is TextBox textBox && e.DataObject.GetDataPresent(DataFormats.Text))
            {
                string text = (string)e.DataObject.GetData(DataFormats.Text);

                // 清理不符合16进制格式的字符
                text = Regex.Replace(text, "[^0-9A-Fa-f]", "");

                // 限制粘贴文本长度为4字符
                if (text.Length > 4)
                {
                    text = text.Substring(0, 4);
                }

                // After cleaning, this fails only when the clipboard held no hex digit, because
                // HexRegex rejects an empty string. The cleaned copy serves only this check: the
                // paste proceeds with the original data, and TextBox_TextChanged cleans the
                // result.
                if (!HexRegex.IsMatch(text))
                {
                    e.CancelCommand();
                }
            }
        }

        private static void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var textBox = sender as TextBox;
            if (textBox != null)
            {
                string currentText = textBox.Text;

                // 清理不符合16进制格式的字符
                string sanitizedText = Regex.Replace(currentText, "[^0-9A-Fa-f]", "");

                // 限制文本长度为4字符
                if (sanitizedText.Length > 4)
                {
                    sanitizedText = sanitizedText.Substring(0, 4);
                }

                // Assigning Text raises TextChanged again, but the second pass finds nothing to
                // strip, so the recursion stops after one round.
                if (currentText != sanitizedText)
                {
                    // 保持光标位置
                    int selectionStart = textBox.SelectionStart;
                    textBox.Text = sanitizedText;
                    // The caret position is read before reassignment and clamped to the new
                    // length, so "12G4" with the caret at 4 becomes "124" with the caret at 3.
                    textBox.SelectionStart = selectionStart > sanitizedText.Length ? sanitizedText.Length : selectionStart;
                }
            }
        }
    }
}
