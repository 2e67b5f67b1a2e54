/*
 * Rejects empty input. Any value that is not a string turns into null through the as cast, so a
 * boxed integer such as 5 also fails with the same message.
 */
using System.Globalization;
using System.Windows.Controls;
using System.Windows;

namespace UserImportTool.Controls.ValidationRules
{
    public class RequiredValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (string.IsNullOrEmpty(value as string))
            {
                return new ValidationResult(false, "Field cannot be empty.");
            }
            return new ValidationResult(true, null);
        }
    }

}
