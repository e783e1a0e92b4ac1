/*
 * Lists the kinds of plug, stored as byte values zero through three.
 */
namespace Codice.CM.Server.Devops
{
    [System.Reflection.ObfuscationAttribute(Exclude = true)]
    public enum PlugType : byte
    {
        ContinuousIntegration = 0,
        IssueTracker = 1,
        Notifier = 2,
        Mergebot = 3
    }
}
