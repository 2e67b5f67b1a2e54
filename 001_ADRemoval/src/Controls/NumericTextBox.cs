using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ADRemoval.Controls
{
  public class NumericTextBox : TextBox {

    public NumericTextBox()
      : base() {
      // Pasting does not raise PreviewTextInput, so pasted text is checked separately here.
      AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(DataPasting));
    }

    //Used to set dependency properties
    #region Dependency Properties

    //Minimum Value
    public int? MinValue
    {
      get { return ((int?)GetValue(MinValueProperty)); }
      set { SetValue(MinValueProperty, value); }
    }

    // Using a DependencyProperty as the backing store for Minimum.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty MinValueProperty =
        DependencyProperty.Register("MinValue", typeof(int?), typeof(NumericTextBox), new UIPropertyMetadata());

    //Maximum Value
    public int? MaxValue {
      get { return ((int?)GetValue(MaxValueProperty)); }  //need to type cast because it returns an object
      set { SetValue(MaxValueProperty, value); } //implicitly boxed when passed
    }

    // Using a DependencyProperty as the backing store for Maximum.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty MaxValueProperty =
        DependencyProperty.Register("MaxValue", typeof(int?), typeof(NumericTextBox), new UIPropertyMetadata());

    //Value Type
    public string DataType
    {
      get
      {
        return ((string)GetValue(DataTypeProperty));
      }
      set
      {
        SetValue(DataTypeProperty, value);
      }
    }

    // Using a DependencyProperty as the backing store for DataType.  This enables animation, styling, binding, etc...
    public static readonly DependencyProperty DataTypeProperty =
        DependencyProperty.Register("DataType", typeof(string), typeof(NumericTextBox), new UIPropertyMetadata());
    #endregion

    #region Data Handling
    /// <summary>
    /// Used to handle the data pass when pasting into TextBox
    /// </summary>
    private void DataPasting(object sender, DataObjectPastingEventArgs e) {
      string data = (e.DataObject.GetData(typeof(string))) as string;

      // Cancelling the command rejects the whole paste, also one with no text.
      if (data == null || !(IsTextValid(data))) {
        e.CancelCommand();
        e.Handled = true;
      }
    }

    /// <summary>
    /// Checks to see if the adjusted text is numeric and in range
    /// </summary>
    private bool IsTextValid(string newText) {
      bool result = true;
      //format the text to be evaluated
      string data = Text.Remove(SelectionStart, SelectionLength);
      data = data.Insert(SelectionStart, newText);

      result = IsNumericText(data) && IsInRange(data);

      // Leading zeros are refused: "05" is rejected, but "0" alone and "0.5" are allowed.
      if (result && data.Length > 1 && data[0] == '0' && char.IsDigit(data[1])) {
        result = false;
      }

      return (result);
    }

    /// <summary>
    /// Checks to see if the value is in range
    /// </summary>
    private bool IsInRange(string data) {
      int value = 0;
      bool result = true;

      // Only MaxValue is enforced here. Text that does not parse as int, such as "1.5", passes
      // this check.
      if (int.TryParse(data, out value)) {
        if (MaxValue != null) {
          if (value > MaxValue) {
            result = false;
          }
        }
      }

      return (result);
    }

    /// <summary>
    /// Checks to see if the specified data type is valid
    /// </summary>
    private bool IsNumericText(string str) {
      bool result = false;

      // The match on "double" is exact and case-sensitive. Any other value, including null, means
      // int.
      if (DataType == "double") {
        double number;
        result = double.TryParse(str, out number);
      }
      else {
        int number;
        result = Int32.TryParse(str, out number);
      }

      return (result);
    }

    /// <summary>
    /// Respond to input
    /// </summary>
    protected override void OnPreviewTextInput(TextCompositionEventArgs e) {
      base.OnPreviewTextInput(e);
      // Setting Handled to true stops the typed text from reaching the box.
      e.Handled = !(IsTextValid(e.Text));
    }
    #endregion
  }
}
