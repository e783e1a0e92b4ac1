/*
 * Lists the transformer rule actions, stored as byte values 1 to 3.
 */
namespace Codice.Client.Commands.TransformerRule
{
    public enum Transformations : byte
    {
        Delete = 1,
        Move = 2,
        MakeRoot = 3,
    }
}
