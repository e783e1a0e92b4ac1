namespace PlasticPipe.Udt.Internal
{
    internal static class AckNumber
    {
        /// <summary>
        /// Increasing function of ACK sequence number
        /// </summary>
        /// <param name="ackno"></param>
        /// <returns>ack + 1 (0 if necessary)</returns>
        public static int incack(int ackno)
        {
            // Wraps to 0 after the maximum so numbers stay within 31 bits, e.g. incack(0x7FFFFFFF)
            // is 0.
            return ackno == m_iMaxAckSeqNo ? 0 : ackno + 1;
        }

        public static int m_iMaxAckSeqNo = 0x7FFFFFFF; // maximum ACK sequence number, 31 bits
    }
}
