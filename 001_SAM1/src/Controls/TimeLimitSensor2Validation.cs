/*
 * Applies the same checks as the first sensor's rule to the second sensor's time limit: the value
 * must be non-blank, an integer, and from 1 to 2400 inclusive, with a localized message on
 * failure.
 */
using SAM1.Properties;
using System;
using System.Globalization;
using System.Windows.Controls;

namespace SAM1.Controls
{    public class TimeLimitSensor2Validation : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            if (value == null || string.IsNullOrWhiteSpace(value.ToString()))
            {
                return new ValidationResult(false, Resources.EnterValidNumber); // Emptiness check
            }

            if (!int.TryParse(value.ToString(), out int result))
            {
                return new ValidationResult(false, Resources.EnterValidNumber); // Numerical check
            }

            // Both bounds are inclusive, so 2400 is valid, while 0 or 2401 returns the second
            // sensor's own range message instead of the generic one.
            if (result < 1 || result > 2400) // Range check
            {
                return new ValidationResult(false, Resources.TimeLimitSensor2ValidateInfo);
            }

            return ValidationResult.ValidResult;
        }
    }
}
