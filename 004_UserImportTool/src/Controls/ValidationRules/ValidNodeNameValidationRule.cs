/*
 * Rejects a value that is not a non-empty string, or that begins with a digit, and accepts
 * everything else.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace UserImportTool.Controls.ValidationRules
{
    public class ValidNodeNameValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            // The `as` cast turns any non-string value into null, so it is rejected as empty.
            if (String.IsNullOrEmpty(value as string))
            {
                return new ValidationResult(false, "Field cannot be empty.");
            }
            else if (Char.IsDigit((value as string)[0]))
            {
                return new ValidationResult(false, "Name cannot stars with digit.");
            }
            return new ValidationResult(true, null);
        }
    }
}
