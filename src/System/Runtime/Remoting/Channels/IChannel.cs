namespace System.Runtime.Remoting.Channels
{
    /// <summary>
    /// Stand-in for the .NET Framework remoting channel, which .NET 10 lacks; ChannelServices
    /// never registers one.
    /// </summary>
    public interface IChannel
    {
    }
}
