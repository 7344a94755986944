/*
 * Implements a numeric spinner: a text box shows Value rounded to a whole number, and buttons step
 * Value by StepSize within MinValue..MaxValue. At the ends the buttons either clamp or, when
 * IsCyclic is set, wrap to the opposite bound. Every change to Value passes through the static
 * OnValueChanged callback, which rewrites the text and raises ValueChanged; sources include code,
 * a binding, a button and a Min/Max clamp. Changes to MinValue or MaxValue pull Value inside the
 * new bound, but the two bounds are not checked against each other. Public methods recolor the
 * border by range and switch the inner parts between enabled and grayed looks.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace TalreNia.Controls
{
    public partial class SpinnerBox : UserControl
    {
        /// <summary>
        /// Value has no coercion; apart from the button handlers and the Min/Max callbacks, an
        /// out-of-range value is stored as given.
        /// </summary>
        public static readonly DependencyProperty ValueProperty =
            DependencyProperty.Register("Value", typeof(double), typeof(SpinnerBox), new PropertyMetadata(0.0, OnValueChanged));

        public static readonly DependencyProperty MinValueProperty =
            DependencyProperty.Register("MinValue", typeof(double), typeof(SpinnerBox), new PropertyMetadata(0.0, OnMinValueChanged));

        public static readonly DependencyProperty MaxValueProperty =
            DependencyProperty.Register("MaxValue", typeof(double), typeof(SpinnerBox), new PropertyMetadata(100.0, OnMaxValueChanged));

        /// <summary>
        /// StepSize is not validated; a zero step leaves Value unchanged on a click.
        /// </summary>
        public static readonly DependencyProperty StepSizeProperty =
            DependencyProperty.Register("StepSize", typeof(double), typeof(SpinnerBox), new PropertyMetadata(1.0));

        public static readonly DependencyProperty IsCyclicProperty =
            DependencyProperty.Register("IsCyclic", typeof(bool), typeof(SpinnerBox), new PropertyMetadata(false));

        public double Value
        {
            get { return (double)GetValue(ValueProperty); }
            set { SetValue(ValueProperty, value); }
        }

        public double MinValue
        {
            get { return (double)GetValue(MinValueProperty); }
            set { SetValue(MinValueProperty, value); }
        }

        public double MaxValue
        {
            get { return (double)GetValue(MaxValueProperty); }
            set { SetValue(MaxValueProperty, value); }
        }

        public double StepSize
        {
            get { return (double)GetValue(StepSizeProperty); }
            set { SetValue(StepSizeProperty, value); }
        }

        public bool IsCyclic
        {
            get { return (bool)GetValue(IsCyclicProperty); }
            set { SetValue(IsCyclicProperty, value); }
        }

        public event EventHandler ValueChanged;

        /// <summary>
        /// These brushes belong to each instance and are reused by MakeColorGray, MakeColorNormal
        /// and CheckValueAndUpdateBorder; disabledColor0 also serves as the in-range border color.
        /// </summary>
        private SolidColorBrush disabledColor0 = new SolidColorBrush(Color.FromRgb(180, 177, 177));
        private SolidColorBrush disabledColor1 = new SolidColorBrush(Color.FromRgb(119, 113, 113));
        private SolidColorBrush enabledColor0 = new SolidColorBrush(Color.FromRgb(0, 0, 0));
        private SolidColorBrush enabledColor1 = new SolidColorBrush(Color.FromRgb(204, 217, 241));
        public SpinnerBox()
        {
            InitializeComponent();
        }

        private static void OnMinValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SpinnerBox control = d as SpinnerBox;
            if (control != null)
            {
                // 检查当前值是否小于新的最小值，如果是，则调整
                if (control.Value < (double)e.NewValue)
                {
                    control.Value = (double)e.NewValue;
                }
            }
        }
        private static void OnMaxValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SpinnerBox control = d as SpinnerBox;
            if (control != null)
            {
                // 检查当前值是否大于新的最大值，如果是，则调整
                if (control.Value > (double)e.NewValue)
                {
                    control.Value = (double)e.NewValue;
                }
            }
        }
        private static void OnValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SpinnerBox control = d as SpinnerBox;
            if (control != null)
            {
                // The "0" format rounds to a whole number, so a Value of 2.6 shows as "3" while
                // Value itself keeps the fraction.
                control.ValueTextBox.Text = ((double)e.NewValue).ToString("0");
                // WPF runs the property callback only when the value actually differs. So
                // ValueChanged is not raised when a click leaves Value unchanged, such as pressing
                // increase at MaxValue without cycling.
                control.OnValueChanged(EventArgs.Empty);
            }
        }

        protected virtual void OnValueChanged(EventArgs e)
        {
            ValueChanged?.Invoke(this, e);
        }

        private void IncreaseValue_Click(object sender, RoutedEventArgs e)
        {
            double newValue = Value + StepSize;
            if (IsCyclic)
            {
                // Wrapping jumps straight to MinValue rather than carrying the overshoot. With
                // MinValue 0, MaxValue 10 and StepSize 3, Value 9 steps to 12 and becomes 0, not
                // 1.
                if (newValue > MaxValue)
                {
                    newValue = MinValue;
                }
            }
            else
            {
                newValue = Math.Min(newValue, MaxValue);
            }
            // The final Math.Max keeps the result at or above MinValue even if Value started below
            // it or StepSize is negative.
            Value = Math.Max(newValue, MinValue);
        }

        private void DecreaseValue_Click(object sender, RoutedEventArgs e)
        {
            double newValue = Value - StepSize;
            if (IsCyclic)
            {
                if (newValue < MinValue)
                {
                    // The mirror of the increase case: with the same range, Value 1 minus 3 gives
                    // -2, which becomes 10.
                    newValue= MaxValue;
                }
            }
            else
            {
                newValue = Math.Max(newValue, MinValue);
            }
            Value = Math.Min(newValue, MaxValue);
        }
        public void CheckValueAndUpdateBorder()
        {
            if (int.TryParse(ValueTextBox.Text, out int number))
            {
                // The cast truncates the bounds toward zero, so a MaxValue of 9.7 accepts "9" and
                // flags "10".
                int minValue = (int)MinValue;
                int maxValue = (int)MaxValue;

                if (number < minValue || number > maxValue)
                {
                    //越界
                    SolidColorBrush redSolidColorBrush = new SolidColorBrush(Colors.Red);
                    ValueTextBox.BorderBrush = redSolidColorBrush;
                }
                else
                {
                    //正常范围内
                    ValueTextBox.BorderBrush = disabledColor0;
                }
            }
            else
            {
                //非数字
                SolidColorBrush redSolidColorBrush = new SolidColorBrush(Colors.Red);
                ValueTextBox.BorderBrush = redSolidColorBrush;
            }
        }
        public void MakeColorGray()
        {
            // Only the inner text box and the two buttons are disabled; the control's own
            // IsEnabled is left unchanged.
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
            ValueTextBox.IsEnabled = true;
            ValueTextBox.Background = enabledColor1;
            ValueTextBox.Foreground = enabledColor0;

            IncreaseButton.IsEnabled = true;
            IncreaseButton.Foreground = enabledColor0;

            DecreaseButton.IsEnabled = true;
            DecreaseButton.Foreground = enabledColor0;
        }
        private void TextBox_PreviewMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            TextBox textBox = sender as TextBox;
            if (textBox != null)
            {
                // Selecting everything and marking the event handled makes a double click pick the
                // whole number and stops the event from going further.
                textBox.SelectAll();
                e.Handled = true;
            }
        }
    }
}
