/*
 * A numeric spinner control: the up and down buttons step Value by StepSize between MinValue and
 * MaxValue, clamping at the ends or, when IsCyclic is set, jumping to the opposite end. Every
 * change to Value rewrites the inner text box as a whole number and then raises ValueChanged.
 * Typed text is not read back into Value here; CheckValueAndUpdateBorder only parses it and turns
 * the border red when it is unparsable or out of range. IsHexInputEnabled passes its setting to an
 * attached behavior on the text box.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TalreNia.Controls
{
    /// <summary>
    /// Interaction logic for SpinnerBox4.xaml
    /// </summary>
    public partial class SpinnerBox4 : UserControl
    {
        #region IsHexInputEnabled
        public static readonly DependencyProperty IsHexInputEnabledProperty =
            DependencyProperty.Register("IsHexInputEnabled", typeof(bool), typeof(SpinnerBox4), new PropertyMetadata(false, OnIsHexInputEnabledChanged));

        /// <summary>
        /// 启用或禁用十六进制输入。
        /// </summary>
        public bool IsHexInputEnabled
        {
            get { return (bool)GetValue(IsHexInputEnabledProperty); }
            set { SetValue(IsHexInputEnabledProperty, value); }
        }

        /// <summary>
        /// Passes each new setting to HexInputBehavior's attached property on the inner text box;
        /// when the text box does not exist yet, the change is skipped and nothing in this class
        /// applies it later.
        /// </summary>
        private static void OnIsHexInputEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SpinnerBox4 spinnerBox && spinnerBox.ValueTextBox != null)
            {
                HexInputBehavior.SetEnableHexInput(spinnerBox.ValueTextBox, (bool)e.NewValue);
            }
        }
        #endregion

        #region ValueProperty
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(SpinnerBox4), new PropertyMetadata(0.0, OnValueChanged));
        /// <summary>
        /// 取或设置控件的值。
        /// </summary>
        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is SpinnerBox4 spinnerBox)
            {
                // WPF calls this only when the stored value actually changes, so setting the same
                // number again neither rewrites the text nor raises ValueChanged. The format "0"
                // rounds to a whole number, so 2.6 shows as 3, and the text stays decimal even
                // with hex input enabled.
                spinnerBox.ValueTextBox.Text = ((double)e.NewValue).ToString("0");
                // The text is updated first, so ValueChanged handlers already see the new value in
                // the box.
                spinnerBox.OnValueChanged(EventArgs.Empty);
            }
        }

        public event EventHandler ValueChanged;
        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }
        #endregion

        #region MinValueProperty
        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(SpinnerBox4), new PropertyMetadata(0.0));
        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        #endregion

        #region MaxValueProperty
        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(SpinnerBox4), new PropertyMetadata(100.0));
        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }
        #endregion

        #region StepSizeProperty
        public static readonly DependencyProperty StepSizeProperty =
            DependencyProperty.Register("StepSize", typeof(double), typeof(SpinnerBox4), new PropertyMetadata(1.0));
        public double StepSize
        {
            get { return (double)GetValue(StepSizeProperty); }
            set { SetValue(StepSizeProperty, value); }
        }
        #endregion

        #region IsCyclicProperty
        public static readonly DependencyProperty IsCyclicProperty =
            DependencyProperty.Register("IsCyclic", typeof(bool), typeof(SpinnerBox4), new PropertyMetadata(false));
        /// <summary>
        /// 是否支持从最大值循环到最小值
        /// </summary>
        public bool IsCyclic
        {
            get { return (bool)GetValue(IsCyclicProperty); }
            set { SetValue(IsCyclicProperty, value); }
        }
        #endregion

        #region TextBoxWidthProperty
        public static readonly DependencyProperty TextBoxWidthProperty =
            DependencyProperty.Register("TextBoxWidth", typeof(double), typeof(SpinnerBox4), new PropertyMetadata(75.0));

        public double TextBoxWidth
        {
            get { return (double)GetValue(TextBoxWidthProperty); }
            set { SetValue(TextBoxWidthProperty, value); }
        }
        #endregion

        SolidColorBrush disabledColor0 = new SolidColorBrush(Color.FromRgb(180, 177, 177));
        SolidColorBrush disabledColor1 = new SolidColorBrush(Color.FromRgb(119, 113, 113));
        SolidColorBrush enabledColor0 = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        SolidColorBrush enabledColor1 = new SolidColorBrush(Color.FromRgb(204, 217, 241));
        public SpinnerBox4()
        {
            InitializeComponent();
        }
        private void IncreaseValue_Click(object sender, RoutedEventArgs e)
        {
            double newValue = Value + StepSize;
            // Wrapping jumps straight to MinValue instead of carrying the remainder: with range 0
            // to 100, step 10 and value 95, the sum 105 becomes 0, while non-cyclic mode clamps it
            // to 100.
            if (IsCyclic)
            {
                if (newValue > MaxValue)
                {
                    newValue = MinValue;
                }
            }
            else
            {
                newValue = Math.Min(newValue, MaxValue);
            }
            // The final Math.Max holds the result at or above MinValue, for example when Value was
            // already below it.
            Value = Math.Max(newValue, MinValue);
        }
        private void DecreaseValue_Click(object sender, RoutedEventArgs e)
        {
            double newValue = Value - StepSize;
            // Mirror of the increase path: with range 0 to 100, step 10 and value 5, the
            // difference -5 wraps to 100 in cyclic mode and clamps to 0 otherwise.
            if (IsCyclic)
            {
                if (newValue < MinValue)
                {
                    newValue = MaxValue;
                }
            }
            else
            {
                newValue = Math.Max(newValue, MinValue);
            }
            Value = Math.Min(newValue, MaxValue);
        }
        /// <summary>
        /// Reads only the current text and changes nothing but the border, so callers decide when
        /// to run it.
        /// </summary>
        public void CheckValueAndUpdateBorder()
        {
            // Decimal integer text is accepted here, and hex text too while hex input is enabled.
            // Other text, or text with a fraction, fails to parse and gets the red border.
            if (int.TryParse(ValueTextBox.Text, out int value)
                || (IsHexInputEnabled && int.TryParse(ValueTextBox.Text, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out value)))
            {
                // Decimal is tried first, so with hex enabled the text 10 means ten, and only text
                // like 1F falls through to hex and reads as 31. The bounds are truncated to int,
                // so a MinValue of 0.5 accepts 0.
                int minval = (int)MinValue;
                int maxval = (int)MaxValue;
                if (value < minval || value > maxval)
                {
                    ValueTextBox.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
                }
                else
                {
                    // The in-range border reuses the brush that MakeColorGray uses for the
                    // disabled background.
                    ValueTextBox.BorderBrush = disabledColor0;
                }
            }
            else
            {
                ValueTextBox.BorderBrush = new SolidColorBrush(System.Windows.Media.Colors.Red);
            }
        }
        public void MakeColorGray()
        {
            // Sets explicit brushes alongside IsEnabled and leaves the border untouched, so a red
            // border from the range check stays visible while grayed.
            ValueTextBox.IsEnabled = false;
            ValueTextBox.Background = disabledColor0;
            ValueTextBox.Foreground = disabledColor1;
            IncreaseButton.IsEnabled = false;
            IncreaseButton.Foreground = disabledColor1;
            DecreaseButton.IsEnabled = false;
            DecreaseButton.Foreground = disabledColor1;
        }
        public void MakeColorNormal()
        {
            // Overwrites any background given in XAML with enabledColor1.
            ValueTextBox.IsEnabled = true;
            ValueTextBox.Background = enabledColor1;
            ValueTextBox.Foreground = enabledColor0;
            IncreaseButton.IsEnabled = true;
            IncreaseButton.Foreground = enabledColor0;
            DecreaseButton.IsEnabled = true;
            DecreaseButton.Foreground = enabledColor0;
        }
        private void TextBox_PreviewMouseDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is TextBox textBox)
            {
                textBox.SelectAll();
                // Marking the event handled keeps later handlers on the route from acting on the
                // same double-click.
                e.Handled = true;
            }
        }
    }
}
