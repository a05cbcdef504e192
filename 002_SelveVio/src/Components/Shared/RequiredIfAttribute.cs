using System.ComponentModel.DataAnnotations;
using System.Reflection;

namespace SelveVio.Components.Shared
{
    /// <summary>
    /// Like Required, but only while the bool property conditionMemberName (may be private) of the
    /// validated object is true.
    /// </summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class RequiredIfAttribute(string conditionMemberName) : ValidationAttribute("The field is required.")
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var condition = validationContext.ObjectType.GetProperty(conditionMemberName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if ((bool)condition.GetValue(validationContext.ObjectInstance) && (value is null || value is string text && string.IsNullOrWhiteSpace(text)))
                return new ValidationResult(ErrorMessageString, validationContext.MemberName == null ? null : [validationContext.MemberName]);
            return ValidationResult.Success;
        }
    }
}
