/*
 * Accepts a value whose text parses as an Int32 within Min to Max, inclusive at both ends.
 * Anything else fails with a message naming the range.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace UserImportTool.Controls.ValidationRules
{
    public class RangeValidationRule : ValidationRule
    {
        public Int32 Min { get; set; }
        public Int32 Max { get; set; }
        
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string validationMessage = null;
            int intValue = 0;
            // Text that does not parse is out of range. A null value throws here.
            if (!Int32.TryParse(value.ToString(), out intValue) || intValue < Min || intValue > Max)
            {
                // Example: with Min 1 and Max 10, "0" and "abc" fail while "1" and "10" pass.
                validationMessage = String.Format("Please enter value in range from {0} to {1}", Min, Max);
            }
            // The result is valid exactly when no message was set.
            return new ValidationResult(validationMessage == null, validationMessage);
        }
    }
}
