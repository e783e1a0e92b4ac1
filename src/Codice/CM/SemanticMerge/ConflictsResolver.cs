/*
 * Applies a chosen resolution to a conflict. It first records the action on the conflict, then
 * dispatches to the resolution interface that the conflict's concrete type must implement for that
 * action. If the conflict doesn't implement it, a System.Exception is thrown. The string parameter
 * is the new name for Rename and the declaration text for Merge and AutoMerge; other actions
 * ignore it. Action values without a case only get recorded.
 */
namespace Codice.CM.SemanticMerge
{
    public class ConflictsResolver
    {
        public void Resolve(Conflict conflict, ResolveConflictAction action, string param)
        {
            // Set before dispatch, so the option stays recorded even when the handler then throws
            // as unsupported.
            conflict.ConflictResolutionOption = action;

            switch (action)
            {
                case ResolveConflictAction.KeepSource:
                    KeepSource(conflict);
                    return;
                case ResolveConflictAction.KeepDestination:
                    KeepDestination(conflict);
                    return;
                case ResolveConflictAction.KeepBoth:
                    KeepBoth(conflict);
                    return;
                case ResolveConflictAction.Rename:
                    RenameSource(conflict, param);
                    return;
                // AutoMerge and Merge take the same path; both pass param as the merged
                // declaration text.
                case ResolveConflictAction.AutoMerge:
                case ResolveConflictAction.Merge:
                    Merge(conflict, param);
                    return;
            }
        }

        void KeepSource(Conflict conflict)
        {
            // KeepSource and KeepDestination both require IKeepSrcDstResolution, so a conflict
            // supports either both or neither.
            if (!(conflict is IKeepSrcDstResolution))
                throw new System.Exception("Keeping source is not supported for this type of conflict");

            IKeepSrcDstResolution resolution = conflict as IKeepSrcDstResolution;

            resolution.KeepSource();
        }

        void KeepDestination(Conflict conflict)
        {
            if (!(conflict is IKeepSrcDstResolution))
                throw new System.Exception("Keep destination is not supported for this type of conflict");

            IKeepSrcDstResolution resolution = conflict as IKeepSrcDstResolution;

            resolution.KeepDestination();
        }

        void KeepBoth(Conflict conflict)
        {
            if (!(conflict is IKeepBothResolution))
                throw new System.Exception("Keeping both is not supported for this type of conflict");

            IKeepBothResolution resolution = conflict as IKeepBothResolution;

            resolution.KeepBoth();
        }

        void RenameSource(Conflict conflict, string newName)
        {
            if (!(conflict is IRenameResolution))
                throw new System.Exception("Renaming is not supported for this type of conflict");

            IRenameResolution resolution = conflict as IRenameResolution;

            resolution.RenameSource(newName);
        }

        void Merge(Conflict conflict, string declarationText)
        {
            if (!(conflict is IMergeResolution))
                throw new System.Exception("Merge is not supported for this type of conflict");

            IMergeResolution resolution = conflict as IMergeResolution;

            resolution.Merge(declarationText);
        }
    }
}
