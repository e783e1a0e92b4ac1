/*
 * Collects the string error codes for API responses, covering client, authentication, input,
 * organization, signup, user and group failures.
 */
namespace WebAdmin.CloudApi.Models.Responses
{
    internal static class ErrorCodes
    {
        internal const string ClientError = "ClientError";
        internal const string ApiError = "ApiError";
        internal const string Unauthorized = "Unauthorized";
        internal const string InvalidCredentials = "InvalidCredentials";
        internal const string Forbidden = "Forbidden";
        internal const string InvalidInput = "InvalidInput";
        internal const string OrganizationNotFound = "OrganizationNotFound";
        internal const string OrganizationAlreadyExists = "OrganizationAlreadyExists";
        internal const string ExceededSignupAttempt = "ExceededSignupAttempt";
        internal const string UserAlreadyExists = "UserAlreadyExists";
        internal const string InvalidPassword = "InvalidPassword";
        /// <summary>
        /// These two are public, but the enclosing class is internal, so outside the assembly they
        /// are as inaccessible as the others.
        /// </summary>
        public const string GroupNotFound = "GroupNotFound";
        public const string GroupAlreadyExists = "GroupAlreadyExists";
    }
}
