/*
 * UDT socket states numbered from one, so INIT is 1 and NONEXIST is 9.
 */
namespace PlasticPipe.Udt.Internal
{
    public enum UDTSTATUS
    {
        INIT = 1,
        OPENED,
        LISTENING,
        CONNECTING,
        CONNECTED,
        BROKEN,
        CLOSING,
        CLOSED,
        NONEXIST
    };
}
