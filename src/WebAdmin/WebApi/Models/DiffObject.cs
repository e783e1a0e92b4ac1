/*
 * Names which kind of object a diff is taken from.
 */
namespace WebAdmin.WebApi.Models
{
    public enum DiffObject
    {
        Branch,
        Label,
        Changeset,
    }
}
