/*
 * Wraps an inner numeric box, ValueTextBox, and exposes step size, cyclic mode, bounds and a
 * nullable Value as dependency properties. The increase and decrease click handlers read and write
 * the inner box's Value, MinValue and MaxValue. They use this control's StepSize and IsCyclic to
 * decide whether to clamp at a bound or wrap to the opposite one. An off-grid value is first
 * snapped to a multiple of StepSize, and only a value already on the grid moves by a full step.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace TalreNia.Controls {
	public partial class SpinnerBox2 : UserControl {
		public static readonly DependencyProperty StepSizeProperty = DependencyProperty.Register(nameof(StepSize), typeof(Int32), typeof(SpinnerBox2), new PropertyMetadata(1));   // 每次增加或减少的步幅大小。这是由按钮改变Value属性值的量。

		public static readonly DependencyProperty IsCyclicProperty = DependencyProperty.Register(nameof(IsCyclic), typeof(Boolean), typeof(SpinnerBox2), new PropertyMetadata(false));    // 是否在MinValue和MaxValue之间循环。值不是步幅的整数倍时，先对齐到相邻的步幅倍数。

		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register(nameof(MinValue), typeof(UInt32), typeof(SpinnerBox2), new PropertyMetadata(UInt32.MinValue));    // 当Spinner Box的值属性通过递减按钮向“边界”最小值减小时，将限制的边界值。

		/// <summary>
		/// The default upper bound is Byte.MaxValue, 255, widened to UInt32.
		/// </summary>
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register(nameof(MaxValue), typeof(UInt32), typeof(SpinnerBox2), new PropertyMetadata((UInt32)Byte.MaxValue));    // 当Spinner Box的Value Property通过“增加”按钮增加到“边界”最大值时，将限制的边界值。

		/// <summary>
		/// Value starts as null and binds two-way unless a binding says otherwise, so changes flow
		/// back to the bound source.
		/// </summary>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(nameof(Value), typeof(UInt32?), typeof(SpinnerBox2), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

		public Int32 StepSize {
			get => (Int32)GetValue(StepSizeProperty);
			set => SetValue(StepSizeProperty, value);
		}

		public Boolean IsCyclic {
			get => (Boolean)GetValue(IsCyclicProperty);
			set => SetValue(IsCyclicProperty, value);
		}

		public UInt32 MinValue {
			get =>(UInt32) GetValue(MinValueProperty);
			set => SetValue(MinValueProperty, value);
		}

		public UInt32 MaxValue {
			get => (UInt32)GetValue(MaxValueProperty);
			set => SetValue(MaxValueProperty, value);
		}

		public UInt32? Value {
			get => (UInt32?)GetValue(ValueProperty);
			set => SetValue(ValueProperty, value);
		}

		public static readonly DependencyProperty InternalBorderThicknessProperty = DependencyProperty.Register(nameof(InternalBorderThickness), typeof(Thickness), typeof(SpinnerBox2), new PropertyMetadata(new Thickness(1.0)));

		public Thickness InternalBorderThickness {
			get => (Thickness)GetValue(InternalBorderThicknessProperty);
			set => SetValue(InternalBorderThicknessProperty, value);
		}

		public SpinnerBox2() {
			InitializeComponent();
		}

		private void IncreaseValue_Click(Object sender, RoutedEventArgs e) {
			if (IsCyclic) {
				// An off-grid value below the maximum snaps up to the next multiple, capped at
				// MaxValue; an off-grid value already at the maximum falls through and wraps
				// instead.
				if ((ValueTextBox.Value % StepSize) != 0 && ValueTextBox.Value < ValueTextBox.MaxValue) {
					ValueTextBox.Value = Math.Min(((Math.Max(ValueTextBox.Value, ValueTextBox.MinValue) / StepSize) + 1) * StepSize, ValueTextBox.MaxValue);
					return;
				}

				// Example: Value 250, StepSize 10, MaxValue 255 gives 260, which passes 255, so
				// the result wraps to MinValue.
				ValueTextBox.Value = (Math.Max(ValueTextBox.Value, ValueTextBox.MinValue) + StepSize) > ValueTextBox.MaxValue ? ValueTextBox.MinValue : ValueTextBox.Value + StepSize;
				return;
			}

			if ((ValueTextBox.Value % StepSize) != 0) {
				ValueTextBox.Value = Math.Min(((Math.Max(ValueTextBox.Value, ValueTextBox.MinValue) / StepSize) + 1) * StepSize, ValueTextBox.MaxValue);
				return;
			}

			// A value under MinValue is raised to MinValue before the step is added, and the sum
			// is clamped at MaxValue.
			ValueTextBox.Value = Math.Min(Math.Max(ValueTextBox.Value, ValueTextBox.MinValue) + StepSize, ValueTextBox.MaxValue);
		}

		private void DecreaseValue_Click(Object sender, RoutedEventArgs e) {
			if (IsCyclic) {
				// Mirrors the increase case: an off-grid value above the minimum snaps down to a
				// multiple of StepSize, floored at MinValue.
				if ((ValueTextBox.Value % StepSize) != 0 && ValueTextBox.Value > ValueTextBox.MinValue) {
					ValueTextBox.Value = Math.Max((Math.Min(ValueTextBox.Value, ValueTextBox.MaxValue) / StepSize) * StepSize, ValueTextBox.MinValue);
					return;
				}

				// Example: Value 10, StepSize 5, MinValue 10 gives 5, which is under 10, so the
				// result wraps to MaxValue.
				ValueTextBox.Value = (ValueTextBox.Value - StepSize) < ValueTextBox.MinValue ? ValueTextBox.MaxValue : ValueTextBox.Value - StepSize;
				return;
			}

			if ((ValueTextBox.Value % StepSize) != 0) {
				ValueTextBox.Value = Math.Max((Math.Min(ValueTextBox.Value, ValueTextBox.MaxValue) / StepSize) * StepSize, ValueTextBox.MinValue);
				return;
			}

			ValueTextBox.Value = Math.Max(Math.Min(ValueTextBox.Value, ValueTextBox.MaxValue) - StepSize, ValueTextBox.MinValue);
		}
	}
}
