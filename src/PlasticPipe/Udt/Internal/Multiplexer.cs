using System.Net.Sockets;

namespace PlasticPipe.Udt.Internal
{
    /// <summary>
    /// Plain data with no logic or locking, so any code sharing an instance must keep m_iRefCount
    /// and m_bReusable consistent itself.
    /// </summary>
    class Multiplexer
    {
        internal SndQueue m_pSndQueue;    //< The sending queue
        internal RcvQueue m_pRcvQueue;    //< The receiving queue
        internal Channel m_pChannel;    //< UDP channel to be used
        internal Timer m_pTimer;        //< Timer

        internal int m_iPort;            //< UDP port number of this multiplexer
        internal AddressFamily m_iIPversion;    //< IP version
        internal int m_iMSS;            //< Maximum Segment Size
        internal int m_iRefCount;    //< How many UDT instances are there sharing this multiplexer
        internal bool m_bReusable;    //< if this one can be shared with others

        internal int m_iID;        //< multiplexer ID
    }
}
