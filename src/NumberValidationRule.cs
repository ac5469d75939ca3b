/*
 * A WPF binding validation rule that converts the value with Convert.ToInt32 and fails only for
 * negatives: -5 fails, while 0 and 42 pass.
 */
using System;
using System.Globalization;
using System.Windows.Controls;

namespace MQTTspBSimulator
{
    public class NumberValidationRule : ValidationRule
    {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo)
        {
            var error = "";
            try
            {
                if (Convert.ToInt32(value) < 0)
                    return new ValidationResult(false, "Just positive values allowed");
            }
            catch (Exception exp)
            {
                error = exp.Message;
            }
            return new ValidationResult(true, error);
        }
    }
}
