/*
 * Validation rule for a file path field that requires a non-empty path to an existing file with a
 * .csv, .xls or .xlsx extension.
 */
using System;
using System.Windows.Controls;
using System.IO;
using System.Globalization;

namespace UserImportTool.Controls.ValidationRules
{
    public class ValidFileName : ValidationRule
    {
        #region Overrides of ValidationRule

        /// <summary>
        /// Checks run in order and the first failure is returned; a value that is not a string is
        /// treated as empty.
        /// </summary>
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string inputValue = value as string;

            if (string.IsNullOrEmpty(inputValue))
            {
                return new ValidationResult(false, "Field cannot be empty.");
            }
            else if (!File.Exists(inputValue))
            {
                return new ValidationResult(false, "File does not exists.");
            }
            else
            {
                // Lowercased so case does not matter: "Users.XLSX" passes, while a name with no
                // extension gives "" and fails.
                string extension = Path.GetExtension(inputValue).ToLowerInvariant();

                if (!extension.Equals(".csv") && !extension.Equals(".xls") && !extension.Equals(".xlsx"))
                {
                    return new ValidationResult(false, "File type should be CSV, XLS or XSLX.");
                }
            }

            return new ValidationResult(true, null);
        }

        #endregion
    }
}
