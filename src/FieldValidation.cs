/*
 * Supplies WPF binding validation rules: the blank-field rule rejects null or empty strings and
 * builds its message from an application resource formatted with display text that XAML supplies
 * through a FieldValidationParameter.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;

namespace Ixtelin.Emily.UI {
    public class FieldNotBlankValidationRule : ValidationRule {
        public FieldValidationParameter FieldName { get; set; }

        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var fieldValue = (string) value;
            if ( string.IsNullOrEmpty(fieldValue) ) {
                // The RequiredFieldIsBlank resource must exist and FieldName must be set.
                // Otherwise FindResource throws or FieldName.Text dereferences null. Its {0}
                // placeholder receives the field's display text.
                return new ValidationResult(false, string.Format((string) Application.Current.FindResource("RequiredFieldIsBlank"), FieldName.Text));
            }
            return new ValidationResult(true, null);
        }
    }

    /// <summary>
    /// The display text of a validated field, set in XAML.
    /// </summary>
    public class FieldValidationParameter {
        public string Text { get; set; }
    }

    public class PasswordValidationRule : ValidationRule {
        public override ValidationResult Validate(object value, CultureInfo cultureInfo) {
            var password = (string) value;

            return new ValidationResult(true, null);
        }
    }
}
