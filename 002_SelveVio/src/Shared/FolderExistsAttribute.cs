/*
 * Validates that a string value names an existing directory. Null, empty or non-string values
 * pass, so a required value must be enforced separately.
 */
using System.ComponentModel.DataAnnotations;

namespace SelveVio.Components.Shared
{
  public class FolderExistsAttribute : ValidationAttribute
  {
    public FolderExistsAttribute(string errorMessage = "The folder doesn't exist.")
      : base(errorMessage)
    {
    }

    protected override ValidationResult IsValid(object value, ValidationContext validationContext)
    {
      var folderName = value as string;
      if (string.IsNullOrEmpty(folderName))
      {
        return ValidationResult.Success;
      }


      if (Directory.Exists(folderName))
      {
        return ValidationResult.Success;
      }

      return new ValidationResult(ErrorMessage ?? ErrorMessageString);
    }

  }

}
