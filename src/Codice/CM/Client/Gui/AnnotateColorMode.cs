/*
 * Whether annotation colouring follows date or author.
 */
namespace Codice.CM.Client.Gui
{
    public enum AnnotateColorMode
    {
        ColorByDate,
        ColorByAuthor
    }
}
