/*
 * Translates between a revision id and a foreign revision string.
 */
namespace Codice.Client.BaseCommands.Sync
{
    public interface IRevisionTranslator
    {
        string GetForeignRevision(long revId);
        long GetRevisionId(string rev);
    }
}
