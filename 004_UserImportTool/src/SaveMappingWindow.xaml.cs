/*
 * Validates the typed name, wraps the current entries in a Mapping with the window's mode, and
 * saves it through MappingManager, asking before a taken name is replaced. Any exception from
 * MappingManager appears in a message box and the window stays open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using UserImportTool.Controls.ValidationRules;

namespace UserImportTool
{
    /// <summary>
    /// Saves the current server properties and their columns as a named map.
    /// </summary>
    public partial class SaveMappingWindow : CustomDialogWindow
    {
        private readonly List<MappingDataUIObject> _mappingData;
        private readonly bool _isAdOnly;

        public SaveMappingWindow(List<MappingDataUIObject> mappingData, bool isAdOnly)
        {
            InitializeComponent();
            // The list is kept, not copied, and Mapping.Add keeps the same list, so the saved map
            // holds the caller's entries.
            _mappingData = mappingData;
            _isAdOnly = isAdOnly;
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            // An invalid name stops the save here, before any map is read or written.
            var valid = new ValidNodeNameValidationRule().Validate(tbName.Text, CultureInfo.CurrentCulture);
            if (!valid.IsValid)
            {
                MessageBox.Show(this, valid.ErrorContent.ToString(), Title);
                return;
            }
            var mapping = new Mapping { IsAdOnly = _isAdOnly };
            mapping.Add(tbName.Text, _mappingData);
            try
            {
                // A taken name is replaced on save, after the user agrees; the same map saved
                // again needs nothing.
                if (!MappingManager.IsValidName(mapping.Name))
                {
                    if (MappingManager.IsMappingsIdentical(mapping))
                    {
                        MessageBox.Show(this, "This map is already saved.", Title);
                        return;
                    }
                    if (MessageBox.Show(this, "A map with this name exists. Replace it?", Title, MessageBoxButton.YesNo) != MessageBoxResult.Yes)
                    {
                        return;
                    }
                }
                // Close runs only after a save that didn't throw, so a failed save leaves the
                // dialog open for another try.
                MappingManager.SaveMap(mapping, _isAdOnly);
                Close();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, ex.Message, Title);
            }
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }
    }
}
