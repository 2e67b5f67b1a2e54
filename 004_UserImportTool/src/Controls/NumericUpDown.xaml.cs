/*
 * An integer entry box with up and down buttons and arrow-key stepping. Value is always clamped to
 * Minimum..Maximum and echoed into txtBox. Typed or pasted text is rejected unless the text it
 * would produce parses as an Int32. Accepted text is taken into Value only by ValidateText, which
 * runs on focus loss and before each arrow-key step. The buttons step from the current Value
 * directly.
 */
using System;
using System.Windows.Controls;
using System.Windows.Input;

namespace UserImportTool.Controls
{
    public partial class NumericUpDown : UserControl
    {
        public NumericUpDown()
        {
            InitializeComponent();
            txtBox.AddHandler(System.Windows.DataObject.PastingEvent, new System.Windows.DataObjectPastingEventHandler(DataPasting));
            txtBox.PreviewTextInput += txtBox_PreviewTextInput;
        }
        /// <summary>
        /// With the defaults the range is 0 to 100 and Value starts at 0.
        /// </summary>
        private int _maximum = 100;
        private int _value;
        private int _minimum;

        public Int32 Value
        {
            get { return _value; }
            set
            {
                if (value < Minimum)
                    value = Minimum;

                if (value > Maximum)
                    value = Maximum;

                // When txtBox is null only the backing field changes.
                if (txtBox != null)
                    txtBox.Text = value.ToString();

                _value = value;
            }
        }

        public Int32 Minimum
        {
            get { return _minimum; }
            set
            {
                // A minimum above Maximum is lowered to it. Example: Maximum 100, setting Minimum
                // 150 stores 100.
                if (value > Maximum)
                    value = Maximum;

                _minimum = value;
                // Re-clamps the current value through the Value setter. Example: Value 5, Minimum
                // set to 10 makes Value 10 and updates the text.
                Value = Math.Max(_minimum, Value);
            }
        }
        public Int32 Maximum
        {
            get { return _maximum; }
            set
            {
                if (value < Minimum)
                    value = Minimum;

                _maximum = value;
                // Example: Value 80, Maximum set to 50 makes Value 50.
                Value = Math.Min(_maximum, Value);
            }
        }

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case (Key.Up):
                    // Text typed since the box got focus is taken first, so the step applies to it.
                    ValidateText();
                    Increment();
                    e.Handled = true;
                    break;
                case (Key.Down):
                    ValidateText();
                    Decrement();
                    e.Handled = true;
                    break;
            }
        }

        private void btnUp_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Increment();
        }

        private void btnDown_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            Decrement();
        }

        private void Increment()
        {
            Value = Math.Min(_maximum, Value+1);
            // The whole text is selected so the next keystroke replaces it.
            txtBox.SelectAll();
        }
        private void Decrement()
        {
            Value = Math.Max(_minimum, Value-1);
            txtBox.SelectAll();
        }

        private void txtBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtBox.SelectAll();
        }

        private void txtBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateText();
        }

        private void txtBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Cancelling the input event drops the keystroke, so the box never holds text that
            // would fail to parse.
            e.Handled = !IsTextNumeric(e.Text);
        }
        private void DataPasting(object sender, System.Windows.DataObjectPastingEventArgs e)
        {
            var textData = e.DataObject.GetData(typeof(string)) as string;
            // A paste with no string data, or one whose result would not parse, is cancelled.
            if (textData == null || !IsTextNumeric(textData))
            {
                e.CancelCommand();
                e.Handled = true;
            }
        }
        private void ValidateText()
        {
            int val = 0;
            // Text that does not parse leaves val at 0, which the setter then clamps. Example:
            // Minimum 5 and empty text give Value 5.
            Int32.TryParse(txtBox.Text, out val);
            Value = val;
        }
        private bool IsTextNumeric(string newText)
        {
            // Builds the text as it would read after the input by replacing the current selection.
            // Example: text "12" with "2" selected and "7" typed gives "17".
            var text = txtBox.Text.Remove(txtBox.SelectionStart, txtBox.SelectionLength);
                text = text.Insert(txtBox.SelectionStart, newText);
            
            int val = 0;
            return Int32.TryParse(text, out val);
        }
    }
}
