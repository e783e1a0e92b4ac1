/*
 * Which side, left or right, a diff icon sits on.
 */
namespace XDiffGui.Semantic
{
    public enum DiffIconPosition
    {
        Left,
        Right,
    }
}
