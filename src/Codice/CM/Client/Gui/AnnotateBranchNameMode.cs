/*
 * Whether annotations show a branch by its name or by its full name.
 */
namespace Codice.CM.Client.Gui
{
    public enum AnnotateBranchNameMode
    {
        Name,
        FullName
    }
}
