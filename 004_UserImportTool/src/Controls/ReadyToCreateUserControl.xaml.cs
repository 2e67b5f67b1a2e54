/*
 * Shows one user ready to be created: a header, an import check box and one label-and-text-box row
 * per attribute. Setting User fires UserAdded, which calls UpdateUser to bind the header and check
 * box and build the rows in grdAttributes. Each text box is bound with a required-value rule and
 * stored in _needTobeValidated so ValidateUser can check all of them later. Text box visibility
 * follows MainExpander through ExpandedToVisibilityConverter.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using UserImportTool.Controls.ValidationRules;
using UserImportTool.Controls.Custom;
using System.Globalization;

namespace UserImportTool.Controls
{
    public partial class ReadyToCreateUserControl : UserControl
    {
        public static readonly DependencyProperty UserProperty =
            DependencyProperty.Register(
                "User",
                typeof(UserDataUIObject),
                typeof(ReadyToCreateUserControl),
                new UIPropertyMetadata(null, new PropertyChangedCallback(UserAdded)));

        /// <summary>
        /// Every attribute text box built by UpdateUser; ValidateUser walks this list.
        /// </summary>
        private List<TextBox> _needTobeValidated = new List<TextBox>();

        public ReadyToCreateUserControl()
        {
            InitializeComponent();
        }

        public UserDataUIObject User
        {
            get { return (UserDataUIObject)GetValue(UserProperty); }
            set { SetValue(UserProperty, value); }
        }

        /// <summary>
        /// Property-changed callback for User; runs on each new value, including null, which
        /// UpdateUser ignores.
        /// </summary>
        private static void UserAdded(DependencyObject sender, DependencyPropertyChangedEventArgs args)
        {
            ReadyToCreateUserControl userControl = sender as ReadyToCreateUserControl;
            if (userControl != null)
            {
                userControl.UpdateUser();
            }
        }

        public void UpdateUser()
        {
            if (User != null)
            {
                // Gives the data object a reference back to this control.
                User.UIControlReference = this;

                Binding descriptionBinding = new Binding("UserDecription");
                descriptionBinding.Source = User;
                tbHeader.SetBinding(TextBlock.TextProperty, descriptionBinding);

                Binding colorBinding = new Binding("TextColor");
                colorBinding.Source = User;
                tbHeader.SetBinding(TextBlock.ForegroundProperty, colorBinding);

                Binding userImportBinding = new Binding("UserImport");
                userImportBinding.Source = User;
                cbImport.SetBinding(CheckBox.IsCheckedProperty, userImportBinding);

                ExpandedToVisibilityConverter expConverter = new ExpandedToVisibilityConverter();

                foreach (AttributeUIObject attribute in User.Atrributes)
                {
                    // Each attribute gets a fixed 30-unit row; Count - 1 below is the index of the
                    // row just added, so label and text box share it.
                    RowDefinition rowDefinition = new RowDefinition();
                    rowDefinition.Height = new GridLength(30);
                    grdAttributes.RowDefinitions.Add(rowDefinition);

                    TextBlock label = new TextBlock();
                    label.Text = attribute.Description;
                    label.Margin = new Thickness(0, 0, 2, 0);
                    label.Style = (Style)FindResource("MainFormLabel");
                    label.SetValue(Grid.RowProperty, grdAttributes.RowDefinitions.Count - 1);
                    label.Height = 24;
                    label.VerticalAlignment = VerticalAlignment.Center;
                    grdAttributes.Children.Add(label);

                    TextBox textBox = new TextBox();
                    // Tag carries the attribute's command parameter name alongside the box.
                    textBox.Tag = attribute.CommandParameterName;
                    Binding attributeBinding = new Binding("AttribueValue");
                    _needTobeValidated.Add(textBox);
                    // RequiredValidationRule runs when the binding writes to the source, which
                    // ValidateUser forces.
                    attributeBinding.ValidationRules.Add(new RequiredValidationRule());
                    attributeBinding.Source = attribute;
                    textBox.SetBinding(TextBox.TextProperty, attributeBinding);
                    textBox.Margin = new Thickness(0, 0, 150, 0);
                    textBox.Style = (Style)FindResource("MainFormTextBoxHorizontalValidation");
                    textBox.SetValue(Grid.RowProperty, grdAttributes.RowDefinitions.Count - 1);
                    textBox.SetValue(Grid.ColumnProperty, 1);
                    textBox.Height = 24;
                    textBox.HorizontalAlignment = HorizontalAlignment.Stretch;
                    textBox.VerticalAlignment = VerticalAlignment.Center;
                    grdAttributes.Children.Add(textBox);

                    // Collapsing MainExpander collapses the text boxes via the converter; labels
                    // are not bound and stay visible.
                    Binding expandedBinding = new Binding("IsExpanded");
                    expandedBinding.Source = MainExpander;
                    expandedBinding.Converter = expConverter;
                    textBox.SetBinding(VisibilityProperty, expandedBinding);
                }
            }
        }

        /// <summary>
        /// Forces each bound value into its source so the validation rules run even for boxes the
        /// user never edited. UpdateSource runs before the &amp;&amp; check, so every box is
        /// validated and shows its error state. Example: three boxes with the second empty give
        /// false, yet all three are updated. An empty list returns true.
        /// </summary>
        public bool ValidateUser()
        {
            bool isValid = true;

            foreach (TextBox textBox in _needTobeValidated)
            {
                BindingExpression be = textBox.GetBindingExpression(TextBox.TextProperty);
                be.UpdateSource();
                isValid = isValid && !be.HasError;
            }

            return isValid;
        }
    }

    /// <summary>
    /// Maps a bool to Visible or Collapsed; value must be a bool or the cast throws.
    /// </summary>
    class ExpandedToVisibilityConverter : IValueConverter
    {

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            bool isExpanded = (bool)value;
            return isExpanded ? Visibility.Visible : Visibility.Collapsed;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Visible maps back to true; Hidden and Collapsed both map to false.
            Visibility vis = (Visibility)value;
            return vis == Visibility.Visible;
        }
    }
}
