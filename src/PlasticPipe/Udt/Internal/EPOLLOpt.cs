/*
 * UDT epoll event bits 0x1, 0x4 and 0x8 can be combined with bitwise OR.
 */
namespace PlasticPipe.Udt.Internal
{
    enum EPOLLOpt
    {
        UDT_EPOLL_IN    = 0x1,
        UDT_EPOLL_OUT   = 0x4,
        UDT_EPOLL_ERR   = 0x8
    }
}
