// Headless stand-in for the Eto Mac/Gtk platform (not the real one): buttons, labels, text boxes,
// check boxes, radio buttons, numeric steppers and image views.
using System;
using System.Collections.Generic;
using Eto.Drawing;
using Eto.Forms;

#if MAC
namespace Eto.Mac.Forms
#else
namespace Eto.GtkSharp.Forms
#endif
{
    public class ButtonHandler : TextControlHandler<Button>, Button.IHandler
    {
        public Image Image { get; set; }

        public ButtonImagePosition ImagePosition { get; set; }

        public bool ImageNextToText { get; set; }

        public Size MinimumSize { get; set; }

        public void PerformClick() => ((Button.ICallback)Callback).OnClick(Widget, EventArgs.Empty);
    }

    public class LinkButtonHandler : TextControlHandler<LinkButton>, LinkButton.IHandler
    {
        public Color DisabledTextColor { get; set; }

        public WrapMode Wrap { get; set; }

        public TextTrimming Trimming { get; set; }

        public void PerformClick() => ((LinkButton.ICallback)Callback).OnClick(Widget, EventArgs.Empty);
    }

    public class LabelHandler : TextControlHandler<Label>, Label.IHandler
    {
        public TextAlignment TextAlignment { get; set; }

        public VerticalAlignment VerticalAlignment { get; set; }

        public WrapMode Wrap { get; set; }

        public TextTrimming Trimming { get; set; }
    }

    public class TextBoxHandler : TextControlHandler<TextBox>, TextBox.IHandler
    {
        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public string PlaceholderText { get; set; }

        public int CaretIndex { get; set; }

        public Range<int> Selection { get; set; }

        public bool ShowBorder { get; set; } = true;

        public TextAlignment TextAlignment { get; set; }

        public AutoSelectMode AutoSelectMode { get; set; }

        public bool AlwaysShowSelection { get; set; }

        public void SelectAll()
        {
        }

        public int GetCharacterIndex(PointF point) => 0;
    }

    public class PasswordBoxHandler : TextControlHandler<PasswordBox>, PasswordBox.IHandler
    {
        public bool ReadOnly { get; set; }

        public int MaxLength { get; set; }

        public char PasswordChar { get; set; } = '*';
    }

    public class CheckBoxHandler : TextControlHandler<CheckBox>, CheckBox.IHandler
    {
        bool? isChecked = false;

        public bool? Checked
        {
            get => isChecked;
            set
            {
                if (Change(ref isChecked, value))
                    ((CheckBox.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }

        public bool ThreeState { get; set; }
    }

    public class RadioButtonHandler : TextControlHandler<RadioButton>, RadioButton.IHandler
    {
        List<RadioButtonHandler> group;
        bool isChecked;

        public void Create(RadioButton controller)
        {
            group = (controller?.Handler as RadioButtonHandler)?.group ?? new List<RadioButtonHandler>();
            group.Add(this);
        }

        public bool Checked
        {
            get => isChecked;
            set
            {
                if (!Change(ref isChecked, value))
                    return;
                if (value && group != null)
                {
                    foreach (var other in group.ToArray())
                    {
                        if (other != this)
                            other.Checked = false;
                    }
                }
                ((RadioButton.ICallback)Callback).OnCheckedChanged(Widget, EventArgs.Empty);
            }
        }

        public void PerformClick()
        {
            Checked = true;
            ((RadioButton.ICallback)Callback).OnClick(Widget, EventArgs.Empty);
        }
    }

    public class NumericStepperHandler : CommonControlHandler<NumericStepper>, NumericStepper.IHandler
    {
        double value;
        double minValue = double.MinValue;
        double maxValue = double.MaxValue;

        public bool ReadOnly { get; set; }

        public double Value
        {
            get => value;
            set
            {
                value = Math.Max(minValue, Math.Min(maxValue, value));
                if (Change(ref this.value, value))
                    ((NumericStepper.ICallback)Callback).OnValueChanged(Widget, EventArgs.Empty);
            }
        }

        public double MinValue
        {
            get => minValue;
            set
            {
                minValue = value;
                Value = this.value;
            }
        }

        public double MaxValue
        {
            get => maxValue;
            set
            {
                maxValue = value;
                Value = this.value;
            }
        }

        public int DecimalPlaces { get; set; }

        public double Increment { get; set; } = 1;

        public Color TextColor { get; set; }

        public int MaximumDecimalPlaces { get; set; }

        public string FormatString { get; set; }

        public System.Globalization.CultureInfo CultureInfo { get; set; } = System.Globalization.CultureInfo.CurrentCulture;

        public bool Wrap { get; set; }

        public TextAlignment TextAlignment { get; set; }

        /// <summary>Sets the value as typed by a user: rounded to the decimal places the stepper shows.</summary>
        public void SetUserValue(double newValue)
        {
            Value = Math.Round(newValue, Math.Min(15, Math.Max(DecimalPlaces, MaximumDecimalPlaces)));
        }
    }

    public class ImageViewHandler : ControlHandler<ImageView>, ImageView.IHandler
    {
        public Image Image { get; set; }
    }
}
