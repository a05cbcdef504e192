/*
 * Validates an AppSettings.Signature. When the signature is enabled, the hint and password must
 * both be non-blank and within their maximum lengths. A disabled signature, null, or any other
 * type passes.
 */
using System.ComponentModel.DataAnnotations;

namespace SelveVio.Components.Shared
{
  public class ValidateSignatureAttribute : ValidationAttribute
  {
    #region Protected methods ----------------------------------------------

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
      var Signature = value as AppSettings.Signature;
      // Checks stop at the first failure, so hint problems are reported before password problems
      // and only one message is returned.
      if (Signature?.Enabled == true)
      {
        if (string.IsNullOrWhiteSpace(Signature.Hint))
        {
          return new ValidationResult($"The password hint field is empty.");
        }
        else if (Signature.Hint.Length > AppSettings.Signature.MaxPasswordHintLength)
        {
          return new ValidationResult($"The password hint shouldn't be longer than {AppSettings.Signature.MaxPasswordHintLength} characters.");
        }
        if (string.IsNullOrWhiteSpace(Signature.Password))
        {
          return new ValidationResult($"The password field is empty.");
        }
        else if (Signature.Password.Length > AppSettings.Signature.MaxPasswordLength)
        {
          return new ValidationResult($"The password cannot be longer than {AppSettings.Signature.MaxPasswordLength} characters.");
        }
      }

      return ValidationResult.Success;
    }

    #endregion

  }
}
