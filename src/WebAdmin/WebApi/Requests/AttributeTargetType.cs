/*
 * Byte-sized kind of object that a request's attribute applies to.
 */
namespace WebAdmin.WebApi.Requests
{
    public enum AttributeTargetType : byte
    {
        Branch,
        Label,
        Changeset,
    }
}
