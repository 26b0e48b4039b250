// Part of the stand-in for the DevExpress WPF suite: text and combo box editors whose
// EditValue follows the plain control's text or selection.
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DevExpress.Xpf.Editors
{
    /// <summary>
    /// Handles <see cref="TextEdit.Validate"/>.
    /// </summary>
    public delegate void ValidationEventHandler(object sender, ValidationEventArgs e);

    /// <summary>
    /// Carries the value of an editor that is being validated.
    /// </summary>
    public class ValidationEventArgs : EventArgs
    {
        /// <summary>
        /// Initializes the arguments for <paramref name="value"/>.
        /// </summary>
        public ValidationEventArgs(object value)
        {
            Value = value;
        }

        /// <summary>
        /// The value being validated.
        /// </summary>
        public object Value { get; }
    }

    /// <summary>
    /// A text box whose <see cref="EditValue"/> is its text; the value is validated when the
    /// box loses the focus.
    /// </summary>
    public class TextEdit : TextBox
    {
        /// <summary>
        /// Identifies <see cref="EditValue"/>.
        /// </summary>
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(
            nameof(EditValue), typeof(object), typeof(TextEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Ties the text to <see cref="EditValue"/>.
        /// </summary>
        public TextEdit()
        {
            SetBinding(TextProperty, new Binding(nameof(EditValue))
            {
                Source = this,
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
        }

        /// <summary>
        /// Raised when the box loses the focus, with the value typed.
        /// </summary>
        public event ValidationEventHandler Validate;

        /// <summary>
        /// The edited value.
        /// </summary>
        public object EditValue
        {
            get
            {
                return GetValue(EditValueProperty);
            }
            set
            {
                SetValue(EditValueProperty, value);
            }
        }

        /// <inheritdoc />
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            Validate?.Invoke(this, new ValidationEventArgs(EditValue));
        }
    }

    /// <summary>
    /// A combo box that selects its <see cref="EditValue"/>, and whose <see cref="EditValue"/>
    /// becomes the item the user selects.
    /// </summary>
    public class ComboBoxEdit : ComboBox
    {
        /// <summary>
        /// Identifies <see cref="EditValue"/>.
        /// </summary>
        public static readonly DependencyProperty EditValueProperty = DependencyProperty.Register(
            nameof(EditValue), typeof(object), typeof(ComboBoxEdit),
            new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault));

        /// <summary>
        /// Selects <see cref="EditValue"/> whenever it changes.
        /// </summary>
        public ComboBoxEdit()
        {
            SetBinding(SelectedItemProperty, new Binding(nameof(EditValue)) { Source = this, Mode = BindingMode.OneWay });
        }

        /// <summary>
        /// Whether text may be typed into the box.
        /// </summary>
        public bool IsTextEditable
        {
            get
            {
                return IsEditable;
            }
            set
            {
                IsEditable = value;
            }
        }

        /// <summary>
        /// The selected value.
        /// </summary>
        public object EditValue
        {
            get
            {
                return GetValue(EditValueProperty);
            }
            set
            {
                SetValue(EditValueProperty, value);
            }
        }

        /// <inheritdoc />
        protected override void OnSelectionChanged(SelectionChangedEventArgs e)
        {
            base.OnSelectionChanged(e);
            if (SelectedItem != null)
            {
                SetCurrentValue(EditValueProperty, SelectedItem);
            }
        }
    }
}
