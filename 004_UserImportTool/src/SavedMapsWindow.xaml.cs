/*
 * Shows the saved maps of one mode, directory-only or mailbox, fixed when the window is built, and
 * reloads the list from MappingManager after each rename or removal. Apply passes the selected map
 * to ApplyButtonPressed subscribers and closes the window. Errors from MappingManager appear in a
 * message box and leave the window open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using UserImportTool.Controls.ValidationRules;

namespace UserImportTool
{
    /// <summary>
    /// Lists the saved maps of one mode; applies, renames and removes them.
    /// </summary>
    public partial class SavedMapsWindow : CustomDialogWindow
    {
        private readonly bool _isAdOnly;

        /// <summary>
        /// Starts with an empty handler, so it can be raised when no one has subscribed.
        /// </summary>
        public event EventHandler<ApplyMappingEventArgs> ApplyButtonPressed = (s, e) => { };

        public SavedMapsWindow(bool isAdOnly)
        {
            InitializeComponent();
            _isAdOnly = isAdOnly;
            LoadMaps();
        }

        private void LoadMaps()
        {
            try
            {
                // A null result from LoadMaps shows as an empty list.
                lbMaps.ItemsSource = MappingManager.LoadMaps(_isAdOnly) ?? new List<Mapping>();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        private void Apply_Click(object sender, RoutedEventArgs e)
        {
            var mapping = lbMaps.SelectedItem as Mapping;
            if (mapping != null)
            {
                ApplyButtonPressed(this, new ApplyMappingEventArgs { Mapping = mapping });
                Close();
            }
        }

        private void Rename_Click(object sender, RoutedEventArgs e)
        {
            var mapping = lbMaps.SelectedItem as Mapping;
            // The name is validated before the selection check, but nothing is reported when no
            // map is selected.
            var valid = new ValidNodeNameValidationRule().Validate(tbNewName.Text, CultureInfo.CurrentCulture);
            if (mapping == null)
            {
                return;
            }
            try
            {
                if (!valid.IsValid)
                {
                    MessageBox.Show(this, valid.ErrorContent.ToString(), Title);
                }
                else if (!MappingManager.IsValidName(tbNewName.Text))
                {
                    // Reached when IsValidName rejects the name, which SaveMappingWindow also
                    // treats as a name that is already taken.
                    MessageBox.Show(this, "A map with this name already exists.", Title);
                }
                else
                {
                    MappingManager.RenameMap(tbNewName.Text, mapping);
                    LoadMaps();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The selection is passed even when nothing is selected, as null; LoadMaps runs
                // only if RemoveMap didn't throw.
                MappingManager.RemoveMap(lbMaps.SelectedItem as Mapping);
                LoadMaps();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        private void Close_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
