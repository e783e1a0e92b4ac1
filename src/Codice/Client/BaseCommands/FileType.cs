/*
 * Lists file kinds as bytes: Unknown is zero, Binary one and Text two.
 */
namespace Codice.Client.BaseCommands
{
    public enum FileType : byte
    {
        Unknown         = 0,
        Binary          = 1,
        Text            = 2
    }
}
