namespace PlasticPipe.Udt.Internal
{
    /// <summary>
    /// Mirrors the native I/O vector of address and length. iov_len is counted in bytes.
    /// </summary>
    public struct iovec
    {
        public uint[] iov_base;     // memory block address within struct udt_dataiovector
        public int iov_len;          // memory block length
    }
}
