namespace Codice.CM.Server.Merge
{
    /// <summary>
    /// Connection queries over the changeset graph that also take the changesets and links added
    /// while a merge is calculated.
    /// </summary>
    public interface IMergeConnectedRevisionsProvider<T> :
        IConnectedRevisionsProvider<T>, IDynamicMergeInfoProvider
    {
    }
}
