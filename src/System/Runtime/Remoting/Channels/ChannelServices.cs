/*
 * UnregisterChannel does nothing, and RegisteredChannels starts as an empty array.
 */
namespace System.Runtime.Remoting.Channels
{
    public static class ChannelServices
    {
        public static void UnregisterChannel(IChannel channel)
        {
        }

        public static IChannel[] RegisteredChannels = new IChannel[0];
    }
}
