using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;


namespace ADRemoval.Controls
{
    /// <summary>
    /// Interaction logic for NumericUpDown.xaml
    /// </summary>
    public partial class NumericUpDown : UserControl
    {
        private int _maximum = 100;
        private int _value;
		private int _minimum;

        public NumericUpDown()
        {
            InitializeComponent();

            txtBox.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(DataPasting));
            txtBox.PreviewTextInput += txtBox_PreviewTextInput;
        }

        public int Value
        {
            get
            {
                return _value;
            }
            set
            {
                // Clamping runs before the text is written, so the text box never shows an
                // out-of-range number.
                if (value < Minimum)
                    value = Minimum;
                if (value > Maximum)
                    value = Maximum;
                if (txtBox != null)
                {
                    txtBox.Text = value.ToString();
                }
                _value = value;
            }
        }

        public int Minimum
        {
            get
            {
                return _minimum;
            }
            set
            {
                // Limits are kept ordered: Minimum never exceeds Maximum, and the current value is
                // pulled back inside the range.
                if (value > Maximum)
                    value = Maximum;
                _minimum = value;
                Value = Math.Max(_minimum, Value); // ensure consistency
            }
        }
        public int Maximum
        {
            get
            {
                return _maximum;
            }
            set
            {
                if (value < Minimum)
                    value = Minimum;
                _maximum = value;
                Value = Math.Min(_maximum, Value); // ensure consistency
            }
        }

        private void txtBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            switch (e.Key)
            {
                case Key.Up:
                    // Text typed since the box got focus is taken first, so the step applies to it.
                    ValidateText();
                    Increment();
                    e.Handled = true;
                    break;
                case Key.Down:
                    ValidateText();
                    Decrement();
                    e.Handled = true;
                    break;
            }
        }

        private void btnUp_Click(object sender, RoutedEventArgs e)
        {
            Increment();
        }

        private void btnDown_Click(object sender, RoutedEventArgs e)
        {
            Decrement();
        }

        private void Increment()
        {
            // Value already clamps, so Math.Min only repeats that limit; at the maximum the value
            // stays put.
            Value = Math.Min(_maximum, Value + 1);
            txtBox.SelectAll();
        }

        private void Decrement()
        {
            Value = Math.Max(_minimum, Value - 1);
            txtBox.SelectAll();
        }
        private void txtBox_GotKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            txtBox.SelectAll(); //This is a UI vs. usablility choice, I find it allows faster overwrite of default of 0 also you could use GetKeyboardFocusedElement to apply more precise logic
        }

        private void txtBox_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            ValidateText();
        }

        private void txtBox_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Tests the text as it would look after the input replaces the selection, so "1" typed
            // over "5" in "250" gives "210" and passes.
            e.Handled = !IsTextNumeric(e.Text); // Check if Numeric...
        }  
        private void DataPasting(object sender, DataObjectPastingEventArgs e)
        {
            // Pastes without string data leave clipboard null and are rejected, as are those whose
            // composed text fails to parse.
            var clipboard = e.DataObject.GetData(typeof(string)) as string;
            if (clipboard == null || !IsTextNumeric(clipboard))
            {
                e.CancelCommand();
                e.Handled = true;
            }
        }        

        private void ValidateText()
        {
            int nbr = 0;
            // Text that cannot be parsed, such as an empty box or an overflowing number, becomes 0
            // and is then clamped to Minimum.
            Int32.TryParse(txtBox.Text, out nbr);
            Value = nbr; // utilizes logic to clamp value to specified range     
        }

        private bool IsTextNumeric(string newText)
        {
            // A lone "-" fails to parse, so a negative number can only be typed after its digits
            // exist.
            string txt = txtBox.Text.Remove(txtBox.SelectionStart, txtBox.SelectionLength);
            txt = txt.Insert(txtBox.SelectionStart, newText);
            int nbr = 0;
            return Int32.TryParse(txt, out nbr);
        }

        

        
    }
}
