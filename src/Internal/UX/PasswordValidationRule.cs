using System.Globalization;
using System.Windows.Controls;

namespace Intuit.Spc.Authorization.Internal.UX
{
  /// <summary>
  /// Used only to display the password validation error style.
  /// </summary>
  class PasswordValidationRule : ValidationRule
  {
    public override ValidationResult Validate(object value, CultureInfo cultureInfo)
    {
      // The value must be a string; a null or non-string value throws here.
      string password = (string)value;
      // Only an empty password fails.
      if (password.Length <= 0)
        return new ValidationResult(false, "Use 6 or more characters and no spaces.");
      else
        return ValidationResult.ValidResult;
    }
  }
}
