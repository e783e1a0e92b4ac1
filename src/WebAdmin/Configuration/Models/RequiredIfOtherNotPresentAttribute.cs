/*
 * Validation attribute that requires the decorated value only when a named sibling property is
 * absent. It finds that property by reflection on the type of the object being validated.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.Configuration.Models
{
    public class RequiredIfOtherNotPresentAttribute : ValidationAttribute
    {
        private readonly string mOtherProperty;

        #region Begin of class content generated from md
        public RequiredIfOtherNotPresentAttribute(string otherProperty)
        {
            mOtherProperty = otherProperty;
        }

        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            var otherPropertyInfo = validationContext.ObjectType.GetProperty(mOtherProperty);

            // An unknown property name fails validation with its own message instead of throwing.
            if (otherPropertyInfo == null)
            {
                return new ValidationResult($"Unknown property {mOtherProperty}");
            }

            object otherPropertyValue = otherPropertyInfo.GetValue(validationContext.ObjectInstance, null);

            // Absent means null or an empty string, and any other value counts as present.
            // Example: if the other value is null and this value is "a", validation passes; if
            // both are null, it fails with ErrorMessage or the default text.
            if (otherPropertyValue != null && otherPropertyValue as string != string.Empty)
                return null;

            if (value != null && value as string != string.Empty)
                return null;

            string errorMessage = ErrorMessage ?? $"This field is required if {mOtherProperty} is not filled";
            return new ValidationResult(errorMessage);
        }
        #endregion End of class content generated from md
    }
}
