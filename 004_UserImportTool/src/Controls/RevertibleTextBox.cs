/*
 * Shows a hint in a grey, smaller font inside an empty text box and swaps it for the user's own
 * text in the normal style. _isTextEntered tracks which of the two is shown. Focus, typing and
 * pasting switch to entry mode, and losing focus with only whitespace left puts the hint back.
 * RevertibleText must be set before initialization for the hint to appear at start, because
 * OnInitialized is where the normal style is saved and the hint is first shown.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace UserImportTool.Controls
{
    class RevertibleTextBox : TextBox
    {
        private string _revertibleText = string.Empty;
        private double _oldFontSize;
        private Brush _oldForeground;
        private double _tipFontSize;
        private Brush _tipForeground;
        /// <summary>
        /// False while the hint is the box's content; the Text getter and setter use it to tell the
        /// hint apart from real input.
        /// </summary>
        private bool _isTextEntered;
        public string RevertibleText
        {
            get
            {
                return _revertibleText;
            }
            set
            {
                _revertibleText = value;
            }
        }

        public new string Text
        {
            get
            {
                // Reading Text while the hint is shown, or when the content equals the hint,
                // clears the box and returns empty, so callers never get the hint back as input.
                if (!_isTextEntered || base.Text.Equals(RevertibleText))
                {
                    base.Text = string.Empty;
                }
                return base.Text;
            }
            set
            {
                // An empty value is written only once the user has entered text, so setting empty
                // while the hint shows leaves the hint in place. Any value that differs from the
                // hint after trimming switches to the normal style.
                if (_isTextEntered || !string.IsNullOrEmpty(value))
                {
                    base.Text = value;
                }

                if (InputedText != _revertibleText)
                {
                    Foreground = _oldForeground;
                    FontSize = _oldFontSize;
                    _isTextEntered = true;
                }
            }
        }

        private string InputedText
        {
            get
            {
                return base.Text.Trim();
            }
            set
            {
                base.Text = value.Trim();
            }

        }


        public RevertibleTextBox()
        {
            _tipForeground = Brushes.DarkGray;
            _tipFontSize = 13;
            DataObject.AddPastingHandler(this, OnPaste);
        }

        /// <summary>
        /// The normal style is saved here, then the hint is shown when one is set.
        /// </summary>
        protected override void OnInitialized(EventArgs e)
        {
            base.OnInitialized(e);
            _oldForeground = Foreground;
            _oldFontSize = FontSize;
            if (!string.IsNullOrEmpty(_revertibleText))
            {
                InputedText = _revertibleText;
                Foreground = _tipForeground;
                FontSize = _tipFontSize;
            }
        }

        private void OnPaste(object sender, DataObjectPastingEventArgs e)
        {
            var isText = e.SourceDataObject.GetDataPresent(DataFormats.Text, true);

            if (!isText) return;

            var pasteTextInputed = e.SourceDataObject.GetData(DataFormats.Text) as string;

            // Text here returns empty while the hint shows, so any nonempty paste switches to the
            // normal style.
            if (!string.IsNullOrEmpty(pasteTextInputed) && !pasteTextInputed.Equals(Text, StringComparison.InvariantCultureIgnoreCase))
            {
                Foreground = _oldForeground;
                FontSize = _oldFontSize;
                _isTextEntered = true;
            }
        }

        protected override void OnGotFocus(RoutedEventArgs e)
        {
            base.OnGotFocus(e);
            // The shown text is read without the Text getter, which would clear a shown hint.
            if (base.Text == _revertibleText && !_isTextEntered)
            {
                _isTextEntered = true;
                InputedText = string.Empty;
                Foreground = _oldForeground;
                FontSize = _oldFontSize;
            }
        }

        protected override void OnTextInput(TextCompositionEventArgs e)
        {
            Foreground = _oldForeground;
            FontSize = _oldFontSize;
            _isTextEntered = true;
            base.OnTextInput(e);
        }
        protected override void OnLostFocus(RoutedEventArgs e)
        {
            base.OnLostFocus(e);
            if (InputedText == string.Empty)
            {
                Text = _revertibleText;
                Foreground = _tipForeground;
                FontSize = _tipFontSize;
                _isTextEntered = false;
            }
        }
    }
}
