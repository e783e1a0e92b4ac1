/*
 * Reports a tube operation's outcome in one byte: OK is zero and ERROR is one.
 */
namespace PlasticPipe.Tube
{
    public enum TubeResultStatus : byte
    {
        OK,
        ERROR
    }
}
