using System;
using System.Globalization;
using System.Windows.Controls;

namespace UserImportTool.Controls.ValidationRules
{
    /// <summary>
    /// Accepts integers from Min to Max, inclusive at both ends.
    /// </summary>
    public class RangeValidationRule : ValidationRule
    {
        public Int32 Min { get; set; }
        public Int32 Max { get; set; }
        
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            string validationMessage = null;
            int intValue = 0;
            // Text that does not parse counts as 0, so it passes when 0 is inside the range. A
            // null value throws here.
            Int32.TryParse(value.ToString(), out intValue);
            if (intValue < Min || intValue > Max)
            {
                validationMessage = String.Format("Please enter value in range from {0} to {1}", Min, Max);
            }
            return new ValidationResult(validationMessage == null, validationMessage);
        }
    }
}
