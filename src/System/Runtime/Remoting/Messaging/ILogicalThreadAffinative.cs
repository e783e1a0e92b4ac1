namespace System.Runtime.Remoting.Messaging
{
    /// <summary>
    /// Stand-in for the .NET Framework remoting marker of call context data that flows with the
    /// logical thread; .NET 10 lacks remoting.
    /// </summary>
    public interface ILogicalThreadAffinative
    {
    }
}
