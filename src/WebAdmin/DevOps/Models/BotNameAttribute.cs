/*
 * Rejects a string containing any character in mInvalidChars and returns an error that lists those
 * characters; every other value passes.
 */
using System.ComponentModel.DataAnnotations;

namespace WebAdmin.DevOps.Models
{
    public class BotNameAttribute : ValidationAttribute
    {
        protected override ValidationResult IsValid(object value, ValidationContext validationContext)
        {
            string name = value as string;
            // Null and non-string values pass here, so an empty name is left to a separate
            // Required check.
            if (name == null)
                return null;

            if (name.IndexOfAny(mInvalidChars) == -1)
                return null;

            return new ValidationResult("The name can't contain any of the following characters: \\ / : * ? \" < > | #");
        }

        static char[] mInvalidChars = new[] { '\\', '/', ':', '*', '?', '\"', '<', '>', '|', '#' };
    }
}
