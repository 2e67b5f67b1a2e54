/*
 * Provides a search box whose Text passes straight through to the inner searchBox. It raises
 * Search when the search image is clicked or Return is pressed. SearchText is a separate
 * dependency property that nothing here copies to or from the box.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace UserImportTool.Controls
{
    /// <summary>
    /// Interaction logic for SeachControl.xaml
    /// </summary>
    public partial class SeachControl : UserControl
    {
        public event EventHandler Search;
        public static readonly DependencyProperty SearchTextProperty = DependencyProperty.Register("SearchText", typeof(string), typeof(SeachControl));

        public string Text
        {
            get { return searchBox.Text; }
            set { searchBox.Text = value; }
        }

        public string SearchText
        {
            get
            {
                return (string)GetValue(SearchTextProperty);
            }
            set
            {
                SetValue(SearchTextProperty, value);
            }
        }

        public SeachControl()
        {
            InitializeComponent();
        }

        public override void OnApplyTemplate()
        {
            base.OnApplyTemplate();
            // Leaves 40 units for the image, so a width of 240 gives a 200-wide box; an unset
            // Width is NaN, which stays NaN and leaves the box auto-sized.
            searchBox.Width = Width - 40;
        }

        private void LoadingImage_MouseUp(object sender, MouseButtonEventArgs e)
        {
            OnSearch();
        }

        private void OnSearch()
        {
            if (Search != null)
            {
                Search(this, new EventArgs());
            }
        }

        protected override void OnPreviewKeyDown(KeyEventArgs e)
        {
            if (e.Key == Key.Return)
            {
                OnSearch();
                
                // Handling Return in the preview phase keeps the KeyDown from reaching child
                // elements such as the text box.
                e.Handled = true;
            }
            base.OnPreviewKeyDown(e);
        }

        protected override void OnKeyUp(KeyEventArgs e)
        {
            HandleClearingText(e);

            base.OnKeyUp(e);
        }

        private void HandleClearingText(KeyEventArgs e)
        {
            // Handled becomes true for Delete and Backspace and false for every other key.
            e.Handled = e.Key == Key.Delete || e.Key == Key.Back;
        }
    }

}
